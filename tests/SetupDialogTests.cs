/*
 * Drives the GarroVikCA setup form against an edited copy of the shipped GarroVik.exe.config,
 * written beside the test host's executable where the form reads it. The first test checks that
 * the fields show the file's values, then edits them and clicks OK with auto start off, and checks
 * what was saved. The second checks that a manager URL without a port survives OK unchanged. The
 * third leaves auto start on and expects exactly one message titled "GarroVik Setup". RunDialog
 * restores or deletes the file afterwards in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using QualeVan;
using Xunit;

public class SetupDialogTests
{
    [Fact]
    public void DialogShowsTheFileBesideItAndSavesWhatIsEdited()
    {
        List<string> shown = new List<string>();
        // These replacements expect the shipped file to hold use_ip 0 and an empty library_path;
        // if either text differs, Replace changes nothing and the field checks below fail.
        XmlDocument doc = RunDialog(text => text
            .Replace("\"use_ip\" value=\"0\"", "\"use_ip\" value=\"1\"")
            .Replace("\"library_path\" value=\"\"", "\"library_path\" value=\"/srv/library\""), shown, form =>
        {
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
        });
        Assert.Empty(shown);
        // The manager name and port fields become host:port in the well-known URL, here gridhost
        // and 9101.
        Assert.Equal("tcp://gridhost:9101/GarrodexManagerObj", doc.SelectSingleNode("//wellknown/@url").Value);
        Assert.Equal("9100", doc.SelectSingleNode("//channel[@name=\"server\"]/@port").Value);
        Assert.Equal("/srv/other", doc.SelectSingleNode("//add[@key=\"library_path\"]/@value").Value);
        Assert.Equal("0", doc.SelectSingleNode("//add[@key=\"use_ip\"]/@value").Value);
        Assert.Equal("0", doc.SelectSingleNode("//add[@key=\"use_log\"]/@value").Value);
    }

    [Fact]
    public void OkLeavesAManagerUrlWithoutPortAsItIs()
    {
        // Removing ":9001" leaves a URL with no port, and OK with untouched fields must write it
        // back without adding one.
        XmlDocument doc = RunDialog(text => text.Replace("localhost:9001", "localhost"), new List<string>(), form =>
        {
            ((CheckBox)form.Controls["chkAutoStart"]).Checked = false;
            ((Button)form.Controls["btnOk"]).PerformClick();
        });
        Assert.Equal("tcp://localhost/GarrodexManagerObj", doc.SelectSingleNode("//wellknown/@url").Value);
    }

    [Fact]
    public void OkShowsWhyTheServicesDidNotStart()
    {
        // Auto start is checked at first. There is no service control manager here, so starting
        // the services fails.
        List<string> shown = new List<string>();
        RunDialog(text => text, shown, form => ((Button)form.Controls["btnOk"]).PerformClick());
        // Exactly one message appears, and it is identified by its title.
        Assert.Equal(new[] { "GarroVik Setup" }, shown);
    }

    // Shows the dialog on an edited copy of the shipped config, closing and listing by their
    // titles the messages it shows, and returns the file as the dialog left it.
    static XmlDocument RunDialog(Func<string, string> edit, List<string> shown, Action<GarroVikCA> act)
    {
        // The dialog reads the file beside Application.ExecutablePath, here the test host.
        string config = Path.GetDirectoryName(Application.ExecutablePath) + "/GarroVik.exe.config";
        // Null marks that no file existed, so the finally block deletes the copy instead of
        // writing old text back.
        string before = File.Exists(config) ? File.ReadAllText(config) : null;
        try
        {
            // The source is the config in the built output directory, passed through the test's
            // edit before the form loads it.
            File.WriteAllText(config, edit(File.ReadAllText(Path.Combine(Services.Bin, "GarroVik.exe.config"))));
            using (GarroVikCA form = new GarroVikCA())
            using (Timer timer = new Timer())
            {
                // This Windows Forms timer ticks on the UI thread; a modal message box raised
                // inside PerformClick runs its own message loop, so the tick still fires, closes
                // the box and lets the click return.
                timer.Interval = 100;
                timer.Tick += (sender, e) =>
                {
                    // ToList takes a snapshot first, because closing a form changes
                    // Application.OpenForms while it is being enumerated.
                    foreach (Form message in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        shown.Add(message.Text);
                        message.Close();
                    }
                };
                timer.Start();
                form.Show();
                act(form);
            }
            XmlDocument doc = new XmlDocument();
            // The file is reloaded after the form is disposed, so it holds exactly what OK wrote.
            doc.Load(config);
            return doc;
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
