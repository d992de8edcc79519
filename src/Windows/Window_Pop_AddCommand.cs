/*
 * Abstract popup that builds a coded command item T from pages of CommandDescriptors supplied by
 * make_pages. Choosing a page clears the item and gives it the code of the page's first
 * descriptor. The set_parameter overloads store a value, rebuild the option lists that depend on
 * parameters, and then raise parameter_changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Rpg;
using PELRILOR.Base;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
    public abstract class Window_Pop_AddCommand<T> : Window_Pop_AddEdit<T> where T : ICodedItem, IBinarizable, new()
    {
        protected int current_page_index;
        protected CommandDescriptor[][] pages;
        private Control_Button[] pageButtons;
        private int page_button_width = 50;
        private Control_Panel panel;
        private int w3;
        private int ph;
        Dictionary<CommandParameter, Control_Button_PopupList> parameter_dependent_options = new Dictionary<CommandParameter, Control_Button_PopupList>();
        public Window_Pop_AddCommand()
        {
        }

        public Window_Pop_AddCommand(T feature, int width, int height) : base(width, height)
        {
            // A null feature is replaced by a fresh T before setup runs.
            if (feature == null)
                current_feature = new T();
            else
            {
                current_feature = feature;
            }
            setup(current_feature);
        }

        private CommandDescriptor[] current_page
        {
            get
            {
                // Pages are built on the first read and reused after that.
                if (pages == null)
                {
                    pages = make_pages();
                }
                return pages[current_page_index];

            }
        }
        /// <summary>
        /// The index is not range-checked, and the page must hold at least one descriptor.
        /// </summary>
        public bool select_page(int i)
        {
            current_page_index = i;
            current_feature.clear();
            current_feature.intCode = current_page[0].code;
            Invalidate();
            return true;
        }
        protected abstract CommandDescriptor[][] make_pages();

        protected override void make_controls_list(object ext)
        {
            base.make_controls_list(ext);
        }

        /// <summary>
        /// Relies on the panel's sub-controls following descriptor order, one per parameter. With
        /// descriptors holding 2, 1 and 3 parameters and ix 1, only sub-control 2 becomes active.
        /// </summary>
        private void on_effect_type_selection_changed(int ix, string arg2)
        {
            current_feature.intCode = current_page[ix].code;

            int p = 0;
            for (int i = 0; i < current_page.Length; i++)
            {
                CommandDescriptor ee = current_page[i];
                for (int ii = 0; ii < ee.parameters.Length; ii++)
                {
                    panel.sub_controls.ElementAt(p).active = i == ix;
                    p++;
                }
            }
        }



        protected float get_float_parameter(int ix)
        {
            return current_feature.get_float_parameter(ix);
        }
        protected int get_parameter(int ix)
        {
            return current_feature.get_parameter(ix);
        }

        public override void dispose()
        {
            parameter_changed = null;
            base.dispose();
        }
        public event Action<int> parameter_changed;
        /// <summary>
        /// The option lists are rebuilt before listeners hear of the change, so handlers see
        /// refreshed options.
        /// </summary>
        protected void set_parameter(int ix, int i)
        {
            current_feature.set_parameter(ix, i);
            refresh_parameter_dependent_lists();
            on_parameter_changed(ix);

        }
        protected void set_parameter(int ix, float f)
        {
            current_feature.set_parameter(ix, f);
            refresh_parameter_dependent_lists();
            on_parameter_changed(ix);
        }
        public virtual void on_parameter_changed(int ix)
        {
            if (parameter_changed != null)
                parameter_changed(ix);
        }
        void refresh_parameter_dependent_lists()
        {
            // Each registered popup list is set up again with options computed from all current
            // parameter values.
            foreach (var parameterWithDependentOptions in parameter_dependent_options)
            {
                var parameter = parameterWithDependentOptions.Key;
                var newOptions = getNewOptions(parameter);
                var button = parameterWithDependentOptions.Value;
                button.setup(parameter.name, newOptions);
            }
        }

        IListItem[] getNewOptions(CommandParameter effectOption)
        {
            // A parameter without getter_ilistitems yields null options.
            return effectOption.getter_ilistitems?.Invoke(current_feature.get_parameters_as_objects());
        }
    }
}
