/*
 * Detects whether a signal's spectrum has a strong 50 Hz or 100 Hz component and shows the answer
 * on two labels. StartProcess runs the analysis on a thread-pool task: optional envelope peaks,
 * the FFT from Forward, a check of the three strongest bins, then Display queued to the UI thread
 * through the Dispatcher. An exception or an empty bin set ends in SetEmpty instead.
 */
using JalvaRel.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using netExtensionLib;
using FFT;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace JalvaRel.Server.Diagnostic.Charts {
    /// <summary>
    /// Логика взаимодействия для FFT50100Control.xaml
    /// </summary>
    public partial class FFT50100Control : UserControl {
        public FFT50100Control() {
            InitializeComponent();
        }
        
        /// <summary>
        /// StartNew takes a single state object, so the three arguments travel together as a Tuple;
        /// an envelope of zero or less analyses the raw points.
        /// </summary>
        public void StartProcess(IList<IAcousticPoint> points, double samplingRate, int envelope = -1) {
            var t = new Tuple<IList<IAcousticPoint>, double, int>(points, samplingRate, envelope);
            System.Threading.Tasks.Task.Factory.StartNew(ProcessAsync, t);
        }
        
        private void ProcessAsync(object state) {
            try {
                var t = state as Tuple<IList<IAcousticPoint>, double, int>;
                if(t == null) return;
                var points = t.Item1;
                if(points == null) return;
                // The peaks are re-sorted by Time because the FFT reads samples in list order.
                if(t.Item3 > 0)
                    points = AcousticChannel.FindPeaks(points, t.Item3).OrderBy(p => p.Time).ToList();

                var res = Forward(points);
                // step is the bin width in Hz: 1000 samples/s over 1024 bins gives about 0.98 Hz.
                // Dividing by envelope treats the peaks as sampled at samplingRate / envelope.
                var step = t.Item2 / res.Length;
                if(t.Item3 > 0) step /= t.Item3;
                var maxcount = (int) (res.Length / 2.56);
                var maxf = res.Select((p, i) => new { P = p, I = i })
                    .Where(p => p.I != 0 && p.I < maxcount).OrderByDescending(i => i.P.Magnitude)
                    .Select((p, i) => new { P = p, I = i })
                    .Where(pp => pp.I < 3).Select(pp => pp.P).ToArray();
                if(maxf.Any()) {
                    // A bin counts if it exceeds half the strongest candidate and lies within 10
                    // Hz of the target, e.g. bin 51 at 49.8 Hz matches 50; when both match, 50 Hz
                    // wins.
                    var max = maxf.Max(o => o.P.Magnitude) * 0.5;
                    var is50 = maxf.Where(o => o.P.Magnitude > max).Any(p => Math.Abs(p.I * step - 50) < 10);
                    var is100 = maxf.Where(o => o.P.Magnitude > max).Any(p => Math.Abs(p.I * step - 100) < 10);
                    if(is50) is100 = false;
                    Dispatcher.BeginInvoke(new Action<bool, bool>(Display), is50, is100);
                }
                else {
                    SetEmpty();
                }
            }
            catch {
                SetEmpty();                
            }
        }

        public void SetEmpty() {
            Dispatcher.BeginInvoke(new Action<bool, bool>(Display), false, false);
        }

        public void Display(bool f50, bool f100) {
            t50.Text = $"50 {Tools.Properties.Resources.Hz}";
            t100.Text = $"100 {Tools.Properties.Resources.Hz}";
            Setup(t50, f50);
            Setup(t100, f100);
        }

        private void Setup(TextBlock block, bool value) {
            // Clearing first keeps repeated calls from stacking strikethroughs on the same label.
            block.TextDecorations.Clear();
            if(value) {
                block.Foreground = System.Windows.Media.Brushes.Green;
            }
            else {
                block.Foreground = System.Windows.Media.Brushes.LightGray;
                block.TextDecorations.Add(TextDecorations.Strikethrough);
            }
        }

        /// <summary>
        /// Uses the largest power of two not above points.Count (1500 points → 1024), capped at
        /// 524288, and reads only Amplitude as the real part; an empty list makes newsize 1, and
        /// then points[0] throws.
        /// </summary>
        public static Complex[] Forward(IList<IAcousticPoint> points) {
            int newsize = 0;
            for(int i = 1; i < 20; i++) {
                newsize = (int) Math.Pow(2, i);
                if(newsize > points.Count) {
                    newsize /= 2;
                    break;
                }
            }
            var fourier = new Complex[newsize];
            for(int i = 0; i < newsize; i++) {
                fourier[i] = new Complex(points[i].Amplitude, 0);
            }
            FourierTransform.FFT(fourier, FourierTransform.Direction.Forward);
            return fourier;
        }
    }
}
