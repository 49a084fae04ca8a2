/*
 * Builds a panel with a bold heading and three numbered Arabic steps, each a muted label stacked
 * in fixed rows beneath it; the first step names the game passed in.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolteBex
{
    public sealed class SteamSteps : Panel
    {
        public SteamSteps(string gameName)
        {
            Name = "SteamInstructions";
            BackColor = Brand.Background;
            Label title = Brand.Label("خطوات ستيم (Steam)", new Rectangle(0, 0, 688, 24), 11f, Brand.Text, true);
            title.Name = "SteamStepsTitle";
            Controls.Add(title);
            string[] steps = new[]
            {
                "١. المكتبة (Library): كلك يمين (Right-click) على " + gameName + ".",
                "٢. إدارة (Manage)، ثم استعراض الملفات المحلية (Browse local files).",
                "٣. انسخ المسار من شريط العنوان (Copy)، ثم الصقه هنا (Paste)."
            };
            for (int i = 0; i < steps.Length; i++)
            {
                // Rows start at y=26, just under the 24-pixel title, and are 32 pixels tall, so
                // the steps sit at 26, 58 and 90.
                Label step = Brand.Label(steps[i], new Rectangle(0, 26 + i * 32, 688, 32), 11f, Brand.Muted, false);
                // A long game name can overflow the fixed-width row, so the text is cut with an
                // ellipsis.
                step.AutoEllipsis = true;
                // Adds one to the zero-based index, giving the names SteamStep1 to SteamStep3.
                step.Name = "SteamStep" + (i + 1);
                Controls.Add(step);
            }
        }
    }
}
