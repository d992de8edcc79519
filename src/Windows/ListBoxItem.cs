/*
 * A serializable list entry that is selectable by default and has select, click and double-click
 * events, each raised by its matching On method when handlers are attached.
 */
using System;

namespace PELRILOR.Windows
{
    [Serializable]
    class ListBoxItem : IListBoxItem
    {
        public bool Selectable { get => _selectable; set => _selectable = value; }

        private bool _selectable = true;

        public event Action Select;

        public event Action Click;

        public event Action DoubleClick;

        public void OnSelect()
        {
            this.Select?.Invoke();
        }

        public void OnClick()
        {
            this.Click?.Invoke();
        }

        public void OnDoubleClick()
        {

            this.DoubleClick?.Invoke();
        }

    }
}
