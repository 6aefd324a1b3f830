using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeshAssistant.Tests
{
    /// <summary>One UI thread with a message loop for all tests, as the program has.</summary>
    public static class Ui
    {
        private static Form host;

        public static T Run<T>(Func<T> action)
        {
            Start();
            return (T)host.Invoke(action);
        }

        public static void Run(Action action)
        {
            Run<object>(() => { action(); return null; });
        }

        /// <summary>Waits until a form other than the given ones opens (a dialog or a message box).</summary>
        public static Form WaitForForm(Func<Form, bool> match, int timeoutMs = 15000)
        {
            Form found = null;
            if (WaitUntil(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != host && f.Visible && match(f))) != null, timeoutMs))
                return found;
            throw new TimeoutException("no such window opened; open: " + Run(() => string.Join(" / ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ":" + MessageText(f) + ":" + f.Visible))));
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                if (Run(condition)) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>The text a message box shows.</summary>
        public static string MessageText(Form box)
        {
            for (Type t = box.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null) return (string)f.GetValue(box);
            }
            return box.Text;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(owner, args);
        }

        /// <summary>The first control under root, at any depth, that matches.</summary>
        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T found = child as T;
                if (found != null && match(found)) return found;
                found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Waits for a message box and closes it with the given answer; returns its text.</summary>
        public static string AnswerMessage(DialogResult answer = DialogResult.OK)
        {
            Form box = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            string text = MessageText(box);
            Run(() => box.DialogResult = answer);
            return text;
        }

        /// <summary>Raises a control's event as the user's click, mouse or wheel would (OnClick, OnMouseDown, ...).</summary>
        public static void Raise(Control control, string method, EventArgs args)
        {
            Run(() => typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args }));
        }

        public static void Click(Button button)
        {
            Run(() => button.PerformClick());
        }

        /// <summary>Queues an action that may open a modal window, without waiting for it.</summary>
        public static void Post(Action action)
        {
            Start();
            host.BeginInvoke(action);
        }

        /// <summary>Removes everything the program keeps in the registry.</summary>
        public static void ResetRegistry()
        {
            // Values only: under Mono, deleting the key breaks it for the threads of earlier tests that
            // still read the settings (the key is "marked for deletion").
            foreach (string path in new[] { LanbetraSettings.RegistrySubKey, RecentConnectionsManager.RegistrySubKey })
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true))
                    if (key != null) foreach (string name in key.GetValueNames()) key.DeleteValue(name);
            LanbetraSettings.StartWithWindows = false;
        }

        private static void Start()
        {
            lock (typeof(Ui))
            {
                if (host != null) return;
                // Mono completes socket connects on pool threads, which it adds slowly past the core
                // count, while tests and viewers keep some of them waiting.
                ThreadPool.SetMinThreads(16, 16);
                // Mono's X input method crashes now and then in XCreateIC under Xvfb.
                Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
                // Under a bare Xvfb, Mono has no active window and key presses never reach a form's
                // message filter; a window manager gives it one. Where one already runs, openbox exits.
                try
                {
                    Process wm = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false, RedirectStandardError = true });
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { wm.Kill(); } catch (Exception) { } };
                    Thread.Sleep(500);
                }
                catch (Exception) { }
                var ready = new ManualResetEvent(false);
                var thread = new Thread(() =>
                {
                    host = new Form { ShowInTaskbar = false, Opacity = 0 };
                    host.Load += (s, e) => ready.Set();
                    Application.Run(host);
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
                // Under Mono the first form shown after the host loses the BeginInvoke calls made to
                // it soon after; a throwaway form takes that place.
                Run(() => { var first = new Form { ShowInTaskbar = false }; first.Show(); first.Close(); });
            }
        }
    }
}
