using System.Windows.Forms;

namespace TakeCareConnector.Forms
{
    /// <summary>
    /// Shows the name, the version and the image of the program
    /// </summary>
    public partial class AboutForm : Form
    {
        public AboutForm()
        {
            InitializeComponent();
            labelVersion.Text = "Version " + Application.ProductVersion;
        }
    }
}
