using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test runs alone: the forms, App.Lang, the session and the stand-in server are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norreto.Tests
{
    // Finds controls in a form and drives them as a person would.
    internal static class Ui
    {
        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T t in All<T>(c)) yield return t;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All<T>(root).FirstOrDefault(c => c.Text == text);
        }

        // Raises Click as a mouse click on the control does.
        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        // Pumps the form's messages until the condition holds; false after the timeout.
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
