/*
 * Shows a window of type T on its own background STA thread with its own dispatcher loop, apart
 * from the caller's UI thread. ShowWindow first closes windows opened by earlier calls and
 * interrupts the previous thread. The new thread then creates T through its parameterless
 * constructor, records it in _windows under _lock, centres it on (x, y) and runs the dispatcher
 * until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class AsyncWindow<T> where T : Window
    {
        private Thread windowThread;

        public void Close()
        {
            try
            {
                lock (_lock)
                {
                    foreach (var w in _windows)
                    {
                        // Each window is closed on its own dispatcher thread, and a failure on one
                        // window does not stop the rest.
                        w.Dispatcher.Invoke(() => { try { w.Close(); } catch { } });
                    }

                    _windows.Clear();
                }
            }
            catch { }
        }

        /// <summary>
        /// Отображает окно. Храниться оно будет отдельно от всех остальных.
        /// </summary>
        public void ShowWindow(double x, double y)
        {
            Close();

            if (windowThread != null)
                if (windowThread.IsAlive) 
                    windowThread.Interrupt();

            windowThread = new Thread(() =>
            {
                try
                {
                    var window = Activator.CreateInstance(typeof(T)) as T;

                    lock (_lock)
                    {
                        _windows.Add(window);
                    }

                    window.Left = x - window.Width / 2d;
                    window.Top = y - window.Height / 2d;

                    window.Show();

                    window.Closed += (sender, e) =>
                    {
                        var w = sender as T;
                        if (w != null)
                        {
                            // Shutting the dispatcher down lets Dispatcher.Run return, so the
                            // thread ends.
                            try { w.Dispatcher.InvokeShutdown(); } catch { }
                        }
                    };

                    System.Windows.Threading.Dispatcher.Run();
                }
                catch { }
            })
            {
                // As a background thread it does not keep the process alive, and it inherits the
                // caller's cultures.
                IsBackground = true,
                CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture
            };

            // WPF windows need an STA thread, and the apartment state must be set before Start.
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
        }

        private List<T> _windows = new List<T>();
        private readonly object _lock = new object();
    }
}
