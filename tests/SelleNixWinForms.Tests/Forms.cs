using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelleNixWinForms.Tests
{
    /// <summary>Reaches a form's private controls and handlers, as its own events would.</summary>
    internal static class Forms
    {
        /// <summary>
        /// If a field or handler is renamed, GetField or GetMethod returns null, and the ! lets the
        /// call fail at that point.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public static T Get<T>(object form, string field) => (T)form.GetType().GetField(field, Private)!.GetValue(form);

        public static void Set(object form, string field, object value) => form.GetType().GetField(field, Private)!.SetValue(form, value);

        /// <summary>
        /// Exceptions thrown inside the method arrive wrapped in TargetInvocationException.
        /// </summary>
        public static object Call(object form, string method, params object[] args) =>
            form.GetType().GetMethod(method, Private)!.Invoke(form, args);

        /// <summary>
        /// Handlers receive a null sender, so they must not rely on it.
        /// </summary>
        public static void Click(object form, string handler) => Call(form, handler, null!, System.EventArgs.Empty);

        public static string Status(MainForm form) => Get<ToolStripStatusLabel>(form, "statusLabel").Text;
    }
}

namespace SelleNixWinForms.Tests
{
    /// <summary>A main window with one port opened through its own Device and Controller boxes.</summary>
    internal sealed class Session : System.IDisposable
    {
        public readonly MainForm Form = new MainForm();

        public Session(int board, int port)
        {
            // The drop-down handler fills the board list; without it, setting SelectedIndex on the
            // empty box throws.
            Forms.Call(Form, "CbDevice_DropDown", null!, System.EventArgs.Empty);
            Forms.Get<ComboBox>(Form, "cbDevice").SelectedIndex = board;
            Forms.Get<ComboBox>(Form, "cbController").SelectedIndex = port;
            Forms.Click(Form, "btnOpen_Click");
        }

        public T Get<T>(string field) => Forms.Get<T>(Form, field);

        public string Click(string handler)
        {
            Forms.Click(Form, handler);
            // Returns the status text left by the handler.
            return Forms.Status(Form);
        }

        public void Dispose()
        {
            // Closing the port before disposal lets the next test open the same port.
            Forms.Click(Form, "btnClose_Click");
            Form.Dispose();
        }
    }
}
