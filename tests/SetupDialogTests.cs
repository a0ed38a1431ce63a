using System.IO;
using System.Windows.Forms;
using System.Xml;
using QualeVan;
using Xunit;

public class SetupDialogTests
{
    [Fact]
    public void DialogShowsTheFileBesideItAndSavesWhatIsEdited()
    {
        // The dialog reads the file beside Application.ExecutablePath, here the test host.
        string config = Path.GetDirectoryName(Application.ExecutablePath) + "/GarroVik.exe.config";
        string before = File.Exists(config) ? File.ReadAllText(config) : null;
        try
        {
            File.WriteAllText(config, File.ReadAllText(Path.Combine(Services.Bin, "GarroVik.exe.config"))
                .Replace("\"use_ip\" value=\"0\"", "\"use_ip\" value=\"1\"")
                .Replace("\"library_path\" value=\"\"", "\"library_path\" value=\"/srv/library\""));
            using (GarroVikCA form = new GarroVikCA())
            {
                form.Show();
                Assert.Equal("localhost", form.Controls["editManagerName"].Text);
                Assert.Equal("9001", form.Controls["editManagerPort"].Text);
                Assert.Equal("9000", form.Controls["editExecutorPort"].Text);
                Assert.Equal("/srv/library", form.Controls["editUpdateDirectory"].Text);
                Assert.True(((CheckBox)form.Controls["chkUseIp"]).Checked);
                Assert.True(((CheckBox)form.Controls["chkUseLog"]).Checked);

                form.Controls["editManagerName"].Text = "gridhost";
                form.Controls["editManagerPort"].Text = "9101";
                form.Controls["editExecutorPort"].Text = "9100";
                form.Controls["editUpdateDirectory"].Text = "/srv/other";
                ((CheckBox)form.Controls["chkUseIp"]).Checked = false;
                ((CheckBox)form.Controls["chkUseLog"]).Checked = false;
                ((CheckBox)form.Controls["chkAutoStart"]).Checked = false;
                ((Button)form.Controls["btnOk"]).PerformClick();
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(config);
            Assert.Equal("tcp://gridhost:9101/GarrodexManagerObj", doc.SelectSingleNode("//wellknown/@url").Value);
            Assert.Equal("9100", doc.SelectSingleNode("//channel[@name=\"server\"]/@port").Value);
            Assert.Equal("/srv/other", doc.SelectSingleNode("//add[@key=\"library_path\"]/@value").Value);
            Assert.Equal("0", doc.SelectSingleNode("//add[@key=\"use_ip\"]/@value").Value);
            Assert.Equal("0", doc.SelectSingleNode("//add[@key=\"use_log\"]/@value").Value);
        }
        finally
        {
            if (before == null)
            {
                File.Delete(config);
            }
            else
            {
                File.WriteAllText(config, before);
            }
        }
    }
}
