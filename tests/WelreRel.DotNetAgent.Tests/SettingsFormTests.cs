/*
 * Drives the agent settings window under Windows Forms. Each test writes a conf, opens
 * DotnetAgentConfigForm, reads and sets controls found by name, presses SaveAndClose, then checks
 * the file and a reopened window. Application.DoEvents after Show and after the click lets queued
 * window messages run before the test reads results. Both tests use the one conf path.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AgentInstaller;
using WelreRel.DotNetAgent.Util;
using Xunit;

namespace WelreRel.DotNetAgent.Tests
{
    public class SettingsFormTests
    {
        /// <summary>
        /// Where the window reads and writes under Mono, which has no machine-scope install path.
        /// </summary>
        private const string ConfFile = "\\DotNetAgent\\apminsight.conf";

        private static DotnetAgentConfigForm Open(params string[] conf)
        {
            // The file is written only when lines are given, so Open() with none shows whatever
            // the last save left.
            if (conf.Length > 0)
            {
                Directory.CreateDirectory("\\DotNetAgent");
                File.WriteAllLines(ConfFile, conf);
            }
            DotnetAgentConfigForm form = new DotnetAgentConfigForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches child controls at any depth and requires exactly one match, so a renamed or
            // duplicated control fails the test.
            return (T)form.Controls.Find(name, true).Single();
        }

        private static void Save(DotnetAgentConfigForm form)
        {
            Find<Button>(form, "SaveAndClose").PerformClick();
            Application.DoEvents();
        }

        [Fact]
        public void FormShowsTheConfAndSaveWritesItBackNormalised()
        {
            DotnetAgentConfigForm form = Open("# settings", "application.name=Shop Front", "apm.host=collector.local",
                "apm.port=9091", "apdex.threshold=0.5", "apminsight.log.level=DEBUG", "my.own.key=kept");

            Assert.Equal("Shop Front", Find<TextBox>(form, "textBoxAppName").Text);
            Assert.Equal("collector.local", Find<TextBox>(form, "textBoxApmHost").Text);
            Assert.Equal("9091", Find<TextBox>(form, "textBoxApmPort").Text);
            Assert.Equal(0.5f, float.Parse(Find<TextBox>(form, "textBoxApdexThreshold").Text));
            Assert.Equal("DEBUG", Find<ComboBox>(form, "logs_comboBox").SelectedItem);

            Find<TextBox>(form, "textBoxAppName").Text = "Shop Back";
            // A port that is not a number is saved as 9090, the default port that SupportTests
            // shows.
            Find<TextBox>(form, "textBoxApmPort").Text = "ninety";
            Find<CheckBox>(form, "enableLogsCheckBox").Checked = false;
            Find<TextBox>(form, "textBox_LogDir").Text = "/tmp/shop-logs";
            Save(form);

            string[] lines = File.ReadAllLines(ConfFile);
            Assert.Contains("application.name=Shop Back", lines);
            Assert.Contains("apm.port=9090", lines);
            Assert.Contains("apm.host=collector.local", lines);
            Assert.Contains("apminsight.log.level=DEBUG", lines);
            // Lines the window does not manage, such as the comment and the custom key, are kept
            // on save.
            Assert.Contains("# settings", lines);
            Assert.Contains("my.own.key=kept", lines);
            Assert.Contains("enable.logs=False", lines);
            Assert.Contains("apminsight.log.dir=/tmp/shop-logs", lines);
            // The save writes the same lines to the agent's config path as well.
            Assert.Equal(lines, File.ReadAllLines(AgentUtility.GetConfigPath()));

            DotnetAgentConfigForm reopened = Open();
            Assert.False(Find<CheckBox>(reopened, "enableLogsCheckBox").Checked);
            Assert.Equal("/tmp/shop-logs", Find<TextBox>(reopened, "textBox_LogDir").Text);
            reopened.Close();
        }

        [Fact]
        public void ProxyPasswordIsSavedEncryptedAndShownAgain()
        {
            DotnetAgentConfigForm form = Open("apm.host=collector.local");
            // The proxy group stays disabled until the behind-proxy box is checked.
            Assert.False(Find<GroupBox>(form, "customProxyGroupBox").Enabled);

            Find<CheckBox>(form, "behindProxyCheckBox").Checked = true;
            Assert.True(Find<GroupBox>(form, "customProxyGroupBox").Enabled);
            Find<TextBox>(form, "proxyHostTextBox").Text = "proxy.local";
            Find<TextBox>(form, "proxyPortTextBox").Text = "3128";
            Find<TextBox>(form, "proxyUsernameTextBox").Text = "ann";
            Find<TextBox>(form, "proxyPasswordTextBox").Text = "s3cret-pass";
            Save(form);

            string text = File.ReadAllText(ConfFile);
            // The password is stored under proxy.auth.password in a form that does not contain the
            // typed text, yet the reopened window shows it as typed.
            Assert.DoesNotContain("s3cret-pass", text);
            Assert.Contains("proxy.auth.password=", text);

            DotnetAgentConfigForm reopened = Open();
            Assert.True(Find<CheckBox>(reopened, "behindProxyCheckBox").Checked);
            Assert.Equal("proxy.local", Find<TextBox>(reopened, "proxyHostTextBox").Text);
            Assert.Equal("s3cret-pass", Find<TextBox>(reopened, "proxyPasswordTextBox").Text);
            reopened.Close();
        }
    }
}
