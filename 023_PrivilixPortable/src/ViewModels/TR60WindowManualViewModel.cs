using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using TR60.Core;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// Manual 3D location in a transformer: a model file (.xml, or .3dts holding the same XML) is loaded,
    /// the arrival delays of sensors 2..6 against sensor 1 (ns) are typed in, and Calculate finds the
    /// grid cells of the model whose computed delays fit them best.
    /// </summary>
    public class TR60WindowManualViewModel
    {
        private readonly string _modelPath;

        public TR60WindowManualViewModel(string modelPath)
        {
            _modelPath = modelPath;
        }

        public event EventHandler<TR60Model> ModelChanged;

        public TR60Model Model { get; private set; }

        /// <summary>
        /// One entry per sensor after the first, named "n-1"; NaN means "not measured" and is left out
        /// of the fit.
        /// </summary>
        public ObservableCollection<TR60DelayInput> Delays { get; } = new ObservableCollection<TR60DelayInput>();

        /// <summary>
        /// Loads the model, prepares its delay grid and hands it to the view.
        /// </summary>
        public async Task Init()
        {
            var model = await LoadModelAsync(_modelPath);
            await model.InitMapper(32);
            Model = model;
            Delays.Clear();
            foreach (var sensor in model.Sensor.OrderBy(s => s.n).Skip(1).Take(5))
            {
                Delays.Add(new TR60DelayInput { Name = string.Format("{0}-1", sensor.n), Value = double.NaN });
            }
            ModelChanged?.Invoke(this, model);
        }

        /// <summary>
        /// The located discharges for the typed delays, best fit first; null before a model is loaded.
        /// </summary>
        public Task<List<ResultEvent>> Calculate()
        {
            var model = Model;
            if (model?.Mapper == null)
            {
                return Task.FromResult<List<ResultEvent>>(null);
            }
            var delays = Delays.Select(d => (float)d.Value).ToArray();
            return Task.Run(() => model.Mapper.Locate(delays).Select(r => new ResultEvent
            {
                locx = r.locx * model.Mapper.CalculationResult.multiplier,
                locy = r.locy * model.Mapper.CalculationResult.multiplier,
                locz = r.locz * model.Mapper.CalculationResult.multiplier,
                Error = r.Error
            }).ToList());
        }

        /// <summary>
        /// A transformer model from its XML file (.xml) or from a file holding the same XML (.3dts).
        /// </summary>
        public static async Task<TR60Model> LoadModelAsync(string path)
        {
            var model = new TR60Model();
            if (string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase))
            {
                var dom = new XmlDocument();
                await Task.Run(() => dom.Load(path));
                model.LoadModelFromXML(dom);
            }
            else
            {
                await model.FromByteArray(File.ReadAllBytes(path));
            }
            return model;
        }
    }
}
