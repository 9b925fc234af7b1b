/*
 * Drives the windowed setup from the test thread. The constructor starts the run and waits for a
 * new SetupWizardForm whose handle exists. Every read or change of a control goes through On,
 * which marshals to the form's thread with Invoke. WaitFor polls every 50 ms and fails after 20
 * seconds; the constructor, Click and Show all rely on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Install.Bootstrapper;
using Install.Bootstrapper.SetupWizard;
using Xunit;

namespace Install.Tests.Unit
{
    /// <summary>
    /// The setup started with a window, driven through the window's own controls on its thread.
    /// </summary>
    public class Wizard
    {
        public Wizard(params string[] args)
            : this(new ObservedVmsApplication(), args)
        {
        }

        public Wizard(DvrBootstrapperApplication application, params string[] args)
        {
            // Forms that are already open are remembered, so the form this run opens is picked and
            // not one left by an earlier run.
            var earlier = OpenForms.ToList();
            Application = application;
            Setup = Setup.Start(Application, args);
            // Invoke needs a created handle, so waiting for IsHandleCreated keeps On from failing
            // on a form that exists but is not yet shown.
            WaitFor(() => (Form = OpenForms.Except(earlier).FirstOrDefault()) != null && Form.IsHandleCreated);
        }

        public DvrBootstrapperApplication Application { get; private set; }

        public SetupWizardViewModel Model
        {
            get { return ((IObservedApplication)Application).Model; }
        }

        public Setup Setup { get; private set; }

        public Form Form { get; private set; }

        private static IEnumerable<SetupWizardForm> OpenForms
        {
            // ToList takes a snapshot, so the constructor's Except compares against a fixed list
            // and not against the live collection.
            get { return System.Windows.Forms.Application.OpenForms.OfType<SetupWizardForm>().ToList(); }
        }

        public SetupWizardStepViewKind Page
        {
            get { return On(() => ((SetupWizardStep)Model.CurrentStep).ViewKind); }
        }

        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(50);
            }
        }

        public void Click(string name)
        {
            Click(On(() => Find(name)));
        }

        /// <summary>
        /// Waits until the control is enabled, then presses it, or toggles it where it is a check box.
        /// </summary>
        public void Click(Control control)
        {
            // Enabled is read through On, because control state belongs to the form's thread.
            WaitFor(() => On(() => control.Enabled));
            On(() =>
            {
                var button = control as Button;
                if (button != null)
                    button.PerformClick();
                else
                    ((CheckBox)control).Checked = !((CheckBox)control).Checked;
                return 0;
            });
        }

        public Control Find(string name)
        {
            // Searches all nested controls; Single fails when the name matches no control or more
            // than one.
            return Form.Controls.Find(name, true).Single();
        }

        public bool IsEnabled(string name)
        {
            return On(() => Find(name).Enabled);
        }

        public T On<T>(Func<T> function)
        {
            return (T)Form.Invoke(function);
        }

        public void Show(SetupWizardStepViewKind page)
        {
            WaitFor(() => Page == page);
        }
    }
}
