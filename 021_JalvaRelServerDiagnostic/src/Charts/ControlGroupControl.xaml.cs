/*
 * Fills a uniform grid with one child control per model, created from ControlType and wrapped in a
 * GroupBox headed by the model's title. Only setting Model rebuilds the grid, so ControlType must
 * be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// A grid of one control of ControlType (an IGroupControl) per model, each under its title.
    /// A new Model replaces all the controls.
    /// </summary>
    public partial class ControlGroupControl : UserControl
    {
        private IEnumerable<GroupControlModel> _model;

        public ControlGroupControl()
        {
            InitializeComponent();
        }

        public Type ControlType { get; set; }

        public IEnumerable<GroupControlModel> Model
        {
            get { return _model; }
            set
            {
                _model = value;
                Bind();
            }
        }

        private async void Bind()
        {
            try
            {
                panel.Children.Clear();
                if (_model == null || ControlType == null)
                    return;
                var models = _model.ToList();
                // Gives a near-square grid: 5 models give 3 columns and 10 give 4.
                panel.Columns = (int)Math.Ceiling(Math.Sqrt(models.Count));
                foreach (var model in models)
                {
                    // ControlType needs a parameterless constructor and must implement
                    // IGroupControl; otherwise this throws and the message box below shows the
                    // error.
                    var control = (IGroupControl)Activator.CreateInstance(ControlType);
                    var box = new GroupBox { Header = model.Title, Content = control };
                    panel.Children.Add(box);
                    // Each box is shown before its data is bound, and the bindings run one after
                    // another.
                    await control.BindModel(model);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
