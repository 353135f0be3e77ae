using JalvaRel.Data;
using JalvaRel.Server.Diagnostic.Charts;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// 3D location in a transformer from recorded PD data: the model saved at Path (or one opened) is
    /// shown, the pulses of the first recording are drawn as PRPD, and the discharges of every
    /// recording are located on the model.
    /// </summary>
    public class TR60WindowViewModel
    {
        private readonly TR60DataList _data;
        private readonly TR60Window _window;

        public TR60WindowViewModel(TR60DataList data, string configPath, TR60Window window)
        {
            _data = data;
            Path = configPath;
            _window = window;
        }

        /// <summary>
        /// The model file the window shows and saves to.
        /// </summary>
        public string Path { get; private set; }

        public async Task Load()
        {
            var first = _data?.Items.FirstOrDefault();
            if (first != null)
            {
                _window.prpd.ItemsSource = first.Data;
            }
            if (!string.IsNullOrEmpty(Path) && File.Exists(Path))
            {
                await LoadModel();
            }
        }

        /// <summary>
        /// Lets the user pick another model file and locates on it.
        /// </summary>
        public async Task Open()
        {
            var dialog = new OpenFileDialog { Filter = "Model (*.xml,*.3dts)|*.xml;*.3dts" };
            if (dialog.ShowDialog() == true)
            {
                Path = dialog.FileName;
                await LoadModel();
            }
        }

        /// <summary>
        /// Drops the selection made on the PRPD and locates with every pulse again.
        /// </summary>
        public Task ResetFilter(PRPDControl prpd)
        {
            prpd.ClearSelectionArea();
            return Locate();
        }

        /// <summary>
        /// Redraws the model, rebuilds its delay grid and locates again.
        /// </summary>
        public async Task ResetAll()
        {
            await _window.tr60Control.ResetAll();
            await Locate();
        }

        private async Task LoadModel()
        {
            var model = await TR60WindowManualViewModel.LoadModelAsync(Path);
            _window.tr60Control.SetModel(model);
            await model.InitMapper(32);
            await Locate();
        }

        private async Task Locate()
        {
            var model = _window.tr60Control.Model;
            if (model?.Mapper == null || _data == null)
            {
                return;
            }
            foreach (var item in _data.Items)
            {
                var device = item.Data as PdChannelCollection<IComplexPulse>;
                if (device != null)
                {
                    _window.tr60Control.AppendResult(await model.CalculateResultEvents(device, null, 0));
                }
            }
        }
    }
}
