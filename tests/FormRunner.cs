using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZalraRix.Tests
{
    /// <summary>Shows MainForm as the program does, on an STA thread with a message loop.</summary>
    internal static class FormRunner
    {
        // One UI thread for every form: Mono's WindowsFormsSynchronizationContext posts await
        // continuations through a control made on the first UI thread, so that thread must live on.
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static FormRunner()
        {
            var thread = new Thread(() =>
            {
                foreach (Action work in UiWork.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Runs shown once the form is shown, then closes it when done holds (or after two minutes).</summary>
        internal static void Run(Action<MainForm> shown, Func<MainForm, bool> done)
        {
            Exception error = null;
            using (var finished = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        using (var form = new MainForm())
                        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                        {
                            DateTime deadline = DateTime.Now.AddMinutes(2);
                            timer.Tick += (s, e) =>
                            {
                                bool stop;
                                try { stop = done(form) || DateTime.Now > deadline; }
                                catch (Exception ex) { error = ex; stop = true; }
                                if (stop)
                                {
                                    timer.Stop();
                                    form.Close();
                                }
                            };
                            form.Shown += (s, e) =>
                            {
                                shown(form);
                                timer.Start();
                            };
                            Application.Run(form);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        finished.Set();
                    }
                });
                finished.Wait();
            }
            if (error != null)
                throw error;
        }

        internal static Control Find(MainForm form, string name)
        {
            return form.Controls.Find(name, true)[0];
        }

        internal static string Status(MainForm form, string name)
        {
            return ((StatusStrip)Find(form, "statusStrip1")).Items[name].Text;
        }

        /// <summary>Leaves only the given settings file in the folder where MainForm looks for it.</summary>
        internal static void PlaceIni(string fileName, params string[] lines)
        {
            File.Delete(Path.Combine(Application.StartupPath, "GalraVia.ini"));
            File.Delete(Path.Combine(Application.StartupPath, "GalraviaManager.ini"));
            if (fileName != null)
                File.WriteAllLines(Path.Combine(Application.StartupPath, fileName), lines);
        }
    }
}
