// Stand-in for the MessageBoxManager helper, which relabels MessageBox buttons through a Windows hook.
// Under Mono a message filter does it: it sees the open MessageBox form and renames its buttons.
using System.Linq;
using System.Windows.Forms;

namespace PluginConfig
{
    public class MessageBoxManager
    {
        public static string Abort = "Abort";
        public static string Retry = "Retry";
        public static string Ignore = "Ignore";

        public static void Register()
        {
            Application.AddMessageFilter(new Relabeler());
        }

        private class Relabeler : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm"))
                {
                    foreach (Button button in box.Controls.OfType<Button>())
                    {
                        switch (button.Text.Replace("&", ""))
                        {
                            case "Abort":
                                button.Text = Abort;
                                break;
                            case "Retry":
                                button.Text = Retry;
                                break;
                            case "Ignore":
                                button.Text = Ignore;
                                break;
                        }
                    }
                }
                return false;
            }
        }
    }
}
