/*
 * Abstract popup base that holds current_feature, the T value being added or edited, and passes
 * sizes on.
 */
using PELRILOR.Base;

namespace PELRILOR.Windows
{
    public abstract class Window_Pop_AddEdit<T> : Window_DB_Popup where T : PELRILOR.Base.IBinarizable, new()
    {
        public T current_feature;
        public Window_Pop_AddEdit()
        {

        }
        public Window_Pop_AddEdit(int width, int height) : base(width, height)
        {

        }
    }
}
