/*
 * Shows a two-tab settings dialog for the agent and keeps its controls in step with the agent's
 * config file, found through a machine-scope install-path variable. The constructor builds the
 * controls, sets localized captions, toggles checkboxes so their handlers sync dependent controls,
 * and then loads stored values. Time values stored in milliseconds are shown in seconds. Save
 * copies control values into one shared string dictionary and normalizes most of them through a
 * property reader with defaults. WriteToFile then replaces properties in the main config file and
 * copies that file to the agent's config path. Load failures are logged, and some save failures
 * are shown in message boxes.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using WelreRel.DotNetAgent.SettingsUI;
using WelreRel.DotNetAgent.Util.Config;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util;
using WelreRel.DotNetAgent.BasicTypes;

namespace AgentInstaller
{
    /// <summary>
    /// Settings dialog for the agent. It loads apminsight.conf on construction, and Save writes the
    /// edited values back and copies the file to the agent's config path.
    /// </summary>
    public class DotnetAgentConfigForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Holds designer components for disposal. InitializeComponent does not assign it, so it
		/// stays null unless set elsewhere, and Dispose skips it.
		/// </summary>
		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        /// <summary>
        /// This is the only button that persists edits. Closing the window any other way discards
        /// them, because properties is filled only by Save.
        /// </summary>
        private System.Windows.Forms.Button SaveAndClose;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.GroupBox groupBox_agent_perf_settings;
        /// <summary>
        /// Shows the metric interval in seconds after ReadConfigFile divides the stored
        /// milliseconds by 1000.
        /// </summary>
        private System.Windows.Forms.TextBox trackMetricInervalText;
        private System.Windows.Forms.Label label_metric_interval;
        private System.Windows.Forms.Label label_specify_time_interval;
        private System.Windows.Forms.Label label_metric_interval_units;
        private System.Windows.Forms.Label label_data_coll_interval_units;
        private System.Windows.Forms.TextBox dataCollectionIntervalText;
        private System.Windows.Forms.Label label_data_coll_interval;
        private System.Windows.Forms.Label label_specify_windows_service_time_interval;
        private System.Windows.Forms.GroupBox proxyAuthGroupBox;
        /// <summary>
        /// Drives customProxyGroupBox.Enabled. When unchecked, it also makes Save write the four
        /// proxy keys as empty values.
        /// </summary>
        private System.Windows.Forms.CheckBox behindProxyCheckBox;
        private System.Windows.Forms.Label label_system_proxy_settings;
        private System.Windows.Forms.GroupBox customProxyGroupBox;
        private System.Windows.Forms.Label label_proxy_password;
        private System.Windows.Forms.Label label_proxy_username;
        private System.Windows.Forms.Label label_proxy_port;
        private System.Windows.Forms.Label label_proxy_host;
        /// <summary>
        /// Masked on screen by UseSystemPasswordChar. It is cleared whenever behindProxyCheckBox
        /// becomes unchecked.
        /// </summary>
        private System.Windows.Forms.TextBox proxyPasswordTextBox;
        private System.Windows.Forms.TextBox proxyUsernameTextBox;
        private System.Windows.Forms.TextBox proxyPortTextBox;
        private System.Windows.Forms.TextBox proxyHostTextBox;
        private System.Windows.Forms.GroupBox groupBox_logging;
        private System.Windows.Forms.Label label_logdir_root_folder;
        private System.Windows.Forms.TextBox textBox_LogDir;
        private System.Windows.Forms.Button button_logdir;
        private System.Windows.Forms.CheckBox enableLogsCheckBox;
        private System.Windows.Forms.Label label_logging_explanation;
        private System.Windows.Forms.Label label_log_level;
        /// <summary>
        /// This is a drop-down list, so the user cannot type a level. Its items are added in the
        /// constructor, and that order fixes which index means which level.
        /// </summary>
        private System.Windows.Forms.ComboBox logs_comboBox;
        private System.Windows.Forms.GroupBox groupBox3_application_name;
        private System.Windows.Forms.Label label_application_name_explanation;
        private System.Windows.Forms.Label label_specifiy_app_name;
        private System.Windows.Forms.TextBox textBoxAppName;
        /// <summary>
        /// Sits directly on the first tab, outside any group box.
        /// </summary>
        private System.Windows.Forms.TextBox textBoxAgentTest;
        private System.Windows.Forms.GroupBox groupBox_settings;
        private System.Windows.Forms.Label label_stack_trace_threshold_sql_unit;
        private System.Windows.Forms.Label label_transaction_threshold_unit;
        private System.Windows.Forms.Label label_apdex_threshold_unit;
        private System.Windows.Forms.CheckBox checkBoxsqlSt;
        private System.Windows.Forms.TextBox textBoxSqlStThreshold;
        private System.Windows.Forms.Label label_stack_threshold_sql;
        private System.Windows.Forms.TextBox textBoxTransactionTraceThreshold;
        private System.Windows.Forms.Label label_transaction_trace_threshold;
        private System.Windows.Forms.CheckBox checkBoxEnableSlowTransaction;
        private System.Windows.Forms.TextBox textBoxApdexThreshold;
        private System.Windows.Forms.Label label_apdex_threshold;
        private System.Windows.Forms.GroupBox groupBox_appmanager_settings;
        /// <summary>
        /// Has no CheckedChanged handler. Its state is only set in ReadConfigFile and read in Save.
        /// </summary>
        private System.Windows.Forms.CheckBox useHttpsCheckBox;
        private System.Windows.Forms.TextBox textBoxApmPort;
        private System.Windows.Forms.Label label3_port;
        private System.Windows.Forms.TextBox textBoxApmHost;
        private System.Windows.Forms.Label label2_host_or_ip;
        private System.Windows.Forms.Label label1_apmsettings;
        private System.Windows.Forms.GroupBox groupBoxSite24x7Settings;
        private System.Windows.Forms.TextBox textBoxLicenseKey;
        private System.Windows.Forms.Label labelLicenseKeyDesc;
        private System.Windows.Forms.Label labelLicenseKey;
        /// <summary>
        /// Enables groupBoxMetricTraceOpti. It also decides whether Save writes the four
        /// optimisation values as typed or as blanks.
        /// </summary>
        private CheckBox checkBoxEnableMetricCollThreshold;
        private GroupBox groupBoxMetricTraceOpti;
        private TextBox textBoxtraceCollRestInterval;
        private TextBox textBoxTraceCollThreshold;
        private TextBox textBoxMetricCollRestInterval;
        private TextBox textBoxMetricCollThreshold;
        private Label labelMetricCollectionThreshold;
        private Label labelMetricCollRestInterval;
        private Label labelTraceCollRestInterval;
        private Label labelTraceCollectionThreshold;

        /// <summary>
        /// Filled only by Save, so it stays empty until the user saves. InstallerProperties exposes
        /// this same instance.
        /// </summary>
        private StringDictionary properties = new StringDictionary();

        /// <summary>
        /// Disposes the designer container only on an explicit dispose. The base call then disposes
        /// the form and the child controls it contains.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control and nests them: two tab pages in the tab control, group boxes in
        /// the pages, and fields in the groups. Layout is suspended for the whole build and resumed
        /// at the end, so resource-driven sizes and positions apply in one pass. Text, location and
        /// size come from the form's resource file through ApplyResources. Handlers are attached
        /// for the logs, slow-transaction, proxy and optimisation checkboxes, the log-dir button,
        /// the save button and the metric threshold box. The form has a fixed border, has no
        /// minimize or maximize box, and stays topmost.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DotnetAgentConfigForm));
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.groupBox_logging = new System.Windows.Forms.GroupBox();
            this.label_logdir_root_folder = new System.Windows.Forms.Label();
            this.textBox_LogDir = new System.Windows.Forms.TextBox();
            this.button_logdir = new System.Windows.Forms.Button();
            this.enableLogsCheckBox = new System.Windows.Forms.CheckBox();
            this.label_logging_explanation = new System.Windows.Forms.Label();
            this.label_log_level = new System.Windows.Forms.Label();
            this.logs_comboBox = new System.Windows.Forms.ComboBox();
            this.groupBox3_application_name = new System.Windows.Forms.GroupBox();
            this.label_application_name_explanation = new System.Windows.Forms.Label();
            this.label_specifiy_app_name = new System.Windows.Forms.Label();
            this.textBoxAppName = new System.Windows.Forms.TextBox();
            this.textBoxAgentTest = new System.Windows.Forms.TextBox();
            this.groupBox_settings = new System.Windows.Forms.GroupBox();
            this.label_stack_trace_threshold_sql_unit = new System.Windows.Forms.Label();
            this.label_transaction_threshold_unit = new System.Windows.Forms.Label();
            this.label_apdex_threshold_unit = new System.Windows.Forms.Label();
            this.checkBoxsqlSt = new System.Windows.Forms.CheckBox();
            this.textBoxSqlStThreshold = new System.Windows.Forms.TextBox();
            this.label_stack_threshold_sql = new System.Windows.Forms.Label();
            this.textBoxTransactionTraceThreshold = new System.Windows.Forms.TextBox();
            this.label_transaction_trace_threshold = new System.Windows.Forms.Label();
            this.checkBoxEnableSlowTransaction = new System.Windows.Forms.CheckBox();
            this.textBoxApdexThreshold = new System.Windows.Forms.TextBox();
            this.label_apdex_threshold = new System.Windows.Forms.Label();
            this.groupBox_appmanager_settings = new System.Windows.Forms.GroupBox();
            this.groupBoxSite24x7Settings = new System.Windows.Forms.GroupBox();
            this.labelLicenseKey = new System.Windows.Forms.Label();
            this.labelLicenseKeyDesc = new System.Windows.Forms.Label();
            this.textBoxLicenseKey = new System.Windows.Forms.TextBox();
            this.useHttpsCheckBox = new System.Windows.Forms.CheckBox();
            this.textBoxApmPort = new System.Windows.Forms.TextBox();
            this.label3_port = new System.Windows.Forms.Label();
            this.textBoxApmHost = new System.Windows.Forms.TextBox();
            this.label2_host_or_ip = new System.Windows.Forms.Label();
            this.label1_apmsettings = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.proxyAuthGroupBox = new System.Windows.Forms.GroupBox();
            this.customProxyGroupBox = new System.Windows.Forms.GroupBox();
            this.label_proxy_password = new System.Windows.Forms.Label();
            this.label_proxy_username = new System.Windows.Forms.Label();
            this.label_proxy_port = new System.Windows.Forms.Label();
            this.label_proxy_host = new System.Windows.Forms.Label();
            this.proxyPasswordTextBox = new System.Windows.Forms.TextBox();
            this.proxyUsernameTextBox = new System.Windows.Forms.TextBox();
            this.proxyPortTextBox = new System.Windows.Forms.TextBox();
            this.proxyHostTextBox = new System.Windows.Forms.TextBox();
            this.label_system_proxy_settings = new System.Windows.Forms.Label();
            this.behindProxyCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox_agent_perf_settings = new System.Windows.Forms.GroupBox();
            this.groupBoxMetricTraceOpti = new System.Windows.Forms.GroupBox();
            this.labelTraceCollRestInterval = new System.Windows.Forms.Label();
            this.labelTraceCollectionThreshold = new System.Windows.Forms.Label();
            this.labelMetricCollRestInterval = new System.Windows.Forms.Label();
            this.labelMetricCollectionThreshold = new System.Windows.Forms.Label();
            this.textBoxtraceCollRestInterval = new System.Windows.Forms.TextBox();
            this.textBoxTraceCollThreshold = new System.Windows.Forms.TextBox();
            this.textBoxMetricCollRestInterval = new System.Windows.Forms.TextBox();
            this.textBoxMetricCollThreshold = new System.Windows.Forms.TextBox();
            this.checkBoxEnableMetricCollThreshold = new System.Windows.Forms.CheckBox();
            this.label_data_coll_interval_units = new System.Windows.Forms.Label();
            this.dataCollectionIntervalText = new System.Windows.Forms.TextBox();
            this.label_data_coll_interval = new System.Windows.Forms.Label();
            this.label_specify_windows_service_time_interval = new System.Windows.Forms.Label();
            this.label_metric_interval_units = new System.Windows.Forms.Label();
            this.trackMetricInervalText = new System.Windows.Forms.TextBox();
            this.label_metric_interval = new System.Windows.Forms.Label();
            this.label_specify_time_interval = new System.Windows.Forms.Label();
            this.SaveAndClose = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.groupBox_logging.SuspendLayout();
            this.groupBox3_application_name.SuspendLayout();
            this.groupBox_settings.SuspendLayout();
            this.groupBox_appmanager_settings.SuspendLayout();
            this.groupBoxSite24x7Settings.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.proxyAuthGroupBox.SuspendLayout();
            this.customProxyGroupBox.SuspendLayout();
            this.groupBox_agent_perf_settings.SuspendLayout();
            this.groupBoxMetricTraceOpti.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.TabStop = false;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.groupBox_logging);
            this.tabPage1.Controls.Add(this.groupBox3_application_name);
            this.tabPage1.Controls.Add(this.textBoxAgentTest);
            this.tabPage1.Controls.Add(this.groupBox_settings);
            this.tabPage1.Controls.Add(this.groupBox_appmanager_settings);
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // groupBox_logging
            // 
            this.groupBox_logging.Controls.Add(this.label_logdir_root_folder);
            this.groupBox_logging.Controls.Add(this.textBox_LogDir);
            this.groupBox_logging.Controls.Add(this.button_logdir);
            this.groupBox_logging.Controls.Add(this.enableLogsCheckBox);
            this.groupBox_logging.Controls.Add(this.label_logging_explanation);
            this.groupBox_logging.Controls.Add(this.label_log_level);
            this.groupBox_logging.Controls.Add(this.logs_comboBox);
            resources.ApplyResources(this.groupBox_logging, "groupBox_logging");
            this.groupBox_logging.Name = "groupBox_logging";
            this.groupBox_logging.TabStop = false;
            // 
            // label_logdir_root_folder
            // 
            resources.ApplyResources(this.label_logdir_root_folder, "label_logdir_root_folder");
            this.label_logdir_root_folder.Name = "label_logdir_root_folder";
            // 
            // textBox_LogDir
            // 
            resources.ApplyResources(this.textBox_LogDir, "textBox_LogDir");
            this.textBox_LogDir.Name = "textBox_LogDir";
            // 
            // button_logdir
            // 
            resources.ApplyResources(this.button_logdir, "button_logdir");
            this.button_logdir.Name = "button_logdir";
            this.button_logdir.UseVisualStyleBackColor = true;
            this.button_logdir.Click += new System.EventHandler(this.button_logdir_Click);
            // 
            // enableLogsCheckBox
            // 
            resources.ApplyResources(this.enableLogsCheckBox, "enableLogsCheckBox");
            this.enableLogsCheckBox.Name = "enableLogsCheckBox";
            this.enableLogsCheckBox.UseVisualStyleBackColor = true;
            this.enableLogsCheckBox.CheckedChanged += new System.EventHandler(this.enableLogsCheckBox_CheckedChanged);
            // 
            // label_logging_explanation
            // 
            resources.ApplyResources(this.label_logging_explanation, "label_logging_explanation");
            this.label_logging_explanation.Name = "label_logging_explanation";
            // 
            // label_log_level
            // 
            resources.ApplyResources(this.label_log_level, "label_log_level");
            this.label_log_level.Name = "label_log_level";
            // 
            // logs_comboBox
            // 
            this.logs_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.logs_comboBox.FormattingEnabled = true;
            resources.ApplyResources(this.logs_comboBox, "logs_comboBox");
            this.logs_comboBox.Name = "logs_comboBox";
            // 
            // groupBox3_application_name
            // 
            this.groupBox3_application_name.Controls.Add(this.label_application_name_explanation);
            this.groupBox3_application_name.Controls.Add(this.label_specifiy_app_name);
            this.groupBox3_application_name.Controls.Add(this.textBoxAppName);
            resources.ApplyResources(this.groupBox3_application_name, "groupBox3_application_name");
            this.groupBox3_application_name.Name = "groupBox3_application_name";
            this.groupBox3_application_name.TabStop = false;
            // 
            // label_application_name_explanation
            // 
            resources.ApplyResources(this.label_application_name_explanation, "label_application_name_explanation");
            this.label_application_name_explanation.Name = "label_application_name_explanation";
            // 
            // label_specifiy_app_name
            // 
            resources.ApplyResources(this.label_specifiy_app_name, "label_specifiy_app_name");
            this.label_specifiy_app_name.Name = "label_specifiy_app_name";
            // 
            // textBoxAppName
            // 
            resources.ApplyResources(this.textBoxAppName, "textBoxAppName");
            this.textBoxAppName.Name = "textBoxAppName";
            this.textBoxAppName.Tag = "APPLICATION.NAME";
            // 
            // textBoxAgentTest
            // 
            resources.ApplyResources(this.textBoxAgentTest, "textBoxAgentTest");
            this.textBoxAgentTest.Name = "textBoxAgentTest";
            // 
            // groupBox_settings
            // 
            this.groupBox_settings.Controls.Add(this.label_stack_trace_threshold_sql_unit);
            this.groupBox_settings.Controls.Add(this.label_transaction_threshold_unit);
            this.groupBox_settings.Controls.Add(this.label_apdex_threshold_unit);
            this.groupBox_settings.Controls.Add(this.checkBoxsqlSt);
            this.groupBox_settings.Controls.Add(this.textBoxSqlStThreshold);
            this.groupBox_settings.Controls.Add(this.label_stack_threshold_sql);
            this.groupBox_settings.Controls.Add(this.textBoxTransactionTraceThreshold);
            this.groupBox_settings.Controls.Add(this.label_transaction_trace_threshold);
            this.groupBox_settings.Controls.Add(this.checkBoxEnableSlowTransaction);
            this.groupBox_settings.Controls.Add(this.textBoxApdexThreshold);
            this.groupBox_settings.Controls.Add(this.label_apdex_threshold);
            resources.ApplyResources(this.groupBox_settings, "groupBox_settings");
            this.groupBox_settings.Name = "groupBox_settings";
            this.groupBox_settings.TabStop = false;
            // 
            // label_stack_trace_threshold_sql_unit
            // 
            resources.ApplyResources(this.label_stack_trace_threshold_sql_unit, "label_stack_trace_threshold_sql_unit");
            this.label_stack_trace_threshold_sql_unit.Name = "label_stack_trace_threshold_sql_unit";
            // 
            // label_transaction_threshold_unit
            // 
            resources.ApplyResources(this.label_transaction_threshold_unit, "label_transaction_threshold_unit");
            this.label_transaction_threshold_unit.Name = "label_transaction_threshold_unit";
            // 
            // label_apdex_threshold_unit
            // 
            resources.ApplyResources(this.label_apdex_threshold_unit, "label_apdex_threshold_unit");
            this.label_apdex_threshold_unit.Name = "label_apdex_threshold_unit";
            // 
            // checkBoxsqlSt
            // 
            resources.ApplyResources(this.checkBoxsqlSt, "checkBoxsqlSt");
            this.checkBoxsqlSt.Checked = true;
            this.checkBoxsqlSt.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxsqlSt.Name = "checkBoxsqlSt";
            this.checkBoxsqlSt.UseVisualStyleBackColor = true;
            // 
            // textBoxSqlStThreshold
            // 
            resources.ApplyResources(this.textBoxSqlStThreshold, "textBoxSqlStThreshold");
            this.textBoxSqlStThreshold.Name = "textBoxSqlStThreshold";
            this.textBoxSqlStThreshold.Tag = "SQL.STACKTRACE.THRESHOLD";
            // 
            // label_stack_threshold_sql
            // 
            resources.ApplyResources(this.label_stack_threshold_sql, "label_stack_threshold_sql");
            this.label_stack_threshold_sql.Name = "label_stack_threshold_sql";
            this.label_stack_threshold_sql.Tag = "";
            // 
            // textBoxTransactionTraceThreshold
            // 
            resources.ApplyResources(this.textBoxTransactionTraceThreshold, "textBoxTransactionTraceThreshold");
            this.textBoxTransactionTraceThreshold.Name = "textBoxTransactionTraceThreshold";
            this.textBoxTransactionTraceThreshold.Tag = "TRANSACTION.TRACE.THRESHOLD";
            // 
            // label_transaction_trace_threshold
            // 
            resources.ApplyResources(this.label_transaction_trace_threshold, "label_transaction_trace_threshold");
            this.label_transaction_trace_threshold.Name = "label_transaction_trace_threshold";
            this.label_transaction_trace_threshold.Tag = "";
            // 
            // checkBoxEnableSlowTransaction
            // 
            resources.ApplyResources(this.checkBoxEnableSlowTransaction, "checkBoxEnableSlowTransaction");
            this.checkBoxEnableSlowTransaction.Checked = true;
            this.checkBoxEnableSlowTransaction.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxEnableSlowTransaction.Name = "checkBoxEnableSlowTransaction";
            this.checkBoxEnableSlowTransaction.UseVisualStyleBackColor = true;
            this.checkBoxEnableSlowTransaction.CheckedChanged += new System.EventHandler(this.checkBoxEnableSlowTransaction_CheckedChanged);
            // 
            // textBoxApdexThreshold
            // 
            resources.ApplyResources(this.textBoxApdexThreshold, "textBoxApdexThreshold");
            this.textBoxApdexThreshold.Name = "textBoxApdexThreshold";
            this.textBoxApdexThreshold.Tag = "APDEX.THRESHOLD";
            // 
            // label_apdex_threshold
            // 
            resources.ApplyResources(this.label_apdex_threshold, "label_apdex_threshold");
            this.label_apdex_threshold.Name = "label_apdex_threshold";
            this.label_apdex_threshold.Tag = "";
            // 
            // groupBox_appmanager_settings
            // 
            this.groupBox_appmanager_settings.Controls.Add(this.groupBoxSite24x7Settings);
            this.groupBox_appmanager_settings.Controls.Add(this.useHttpsCheckBox);
            this.groupBox_appmanager_settings.Controls.Add(this.textBoxApmPort);
            this.groupBox_appmanager_settings.Controls.Add(this.label3_port);
            this.groupBox_appmanager_settings.Controls.Add(this.textBoxApmHost);
            this.groupBox_appmanager_settings.Controls.Add(this.label2_host_or_ip);
            this.groupBox_appmanager_settings.Controls.Add(this.label1_apmsettings);
            resources.ApplyResources(this.groupBox_appmanager_settings, "groupBox_appmanager_settings");
            this.groupBox_appmanager_settings.Name = "groupBox_appmanager_settings";
            this.groupBox_appmanager_settings.TabStop = false;
            // 
            // groupBoxSite24x7Settings
            // 
            this.groupBoxSite24x7Settings.Controls.Add(this.labelLicenseKey);
            this.groupBoxSite24x7Settings.Controls.Add(this.labelLicenseKeyDesc);
            this.groupBoxSite24x7Settings.Controls.Add(this.textBoxLicenseKey);
            resources.ApplyResources(this.groupBoxSite24x7Settings, "groupBoxSite24x7Settings");
            this.groupBoxSite24x7Settings.Name = "groupBoxSite24x7Settings";
            this.groupBoxSite24x7Settings.TabStop = false;
            // 
            // labelLicenseKey
            // 
            resources.ApplyResources(this.labelLicenseKey, "labelLicenseKey");
            this.labelLicenseKey.Name = "labelLicenseKey";
            // 
            // labelLicenseKeyDesc
            // 
            resources.ApplyResources(this.labelLicenseKeyDesc, "labelLicenseKeyDesc");
            this.labelLicenseKeyDesc.Name = "labelLicenseKeyDesc";
            // 
            // textBoxLicenseKey
            // 
            resources.ApplyResources(this.textBoxLicenseKey, "textBoxLicenseKey");
            this.textBoxLicenseKey.Name = "textBoxLicenseKey";
            // 
            // useHttpsCheckBox
            // 
            resources.ApplyResources(this.useHttpsCheckBox, "useHttpsCheckBox");
            this.useHttpsCheckBox.Name = "useHttpsCheckBox";
            this.useHttpsCheckBox.UseVisualStyleBackColor = true;
            // 
            // textBoxApmPort
            // 
            resources.ApplyResources(this.textBoxApmPort, "textBoxApmPort");
            this.textBoxApmPort.Name = "textBoxApmPort";
            this.textBoxApmPort.Tag = "APM.PORT";
            // 
            // label3_port
            // 
            resources.ApplyResources(this.label3_port, "label3_port");
            this.label3_port.Name = "label3_port";
            this.label3_port.Tag = "";
            // 
            // textBoxApmHost
            // 
            resources.ApplyResources(this.textBoxApmHost, "textBoxApmHost");
            this.textBoxApmHost.Name = "textBoxApmHost";
            this.textBoxApmHost.Tag = "APM.HOST";
            // 
            // label2_host_or_ip
            // 
            resources.ApplyResources(this.label2_host_or_ip, "label2_host_or_ip");
            this.label2_host_or_ip.Name = "label2_host_or_ip";
            this.label2_host_or_ip.Tag = "";
            // 
            // label1_apmsettings
            // 
            resources.ApplyResources(this.label1_apmsettings, "label1_apmsettings");
            this.label1_apmsettings.Name = "label1_apmsettings";
            this.label1_apmsettings.Tag = "";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.proxyAuthGroupBox);
            this.tabPage2.Controls.Add(this.groupBox_agent_perf_settings);
            resources.ApplyResources(this.tabPage2, "tabPage2");
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // proxyAuthGroupBox
            // 
            this.proxyAuthGroupBox.Controls.Add(this.customProxyGroupBox);
            this.proxyAuthGroupBox.Controls.Add(this.label_system_proxy_settings);
            this.proxyAuthGroupBox.Controls.Add(this.behindProxyCheckBox);
            resources.ApplyResources(this.proxyAuthGroupBox, "proxyAuthGroupBox");
            this.proxyAuthGroupBox.Name = "proxyAuthGroupBox";
            this.proxyAuthGroupBox.TabStop = false;
            // 
            // customProxyGroupBox
            // 
            this.customProxyGroupBox.Controls.Add(this.label_proxy_password);
            this.customProxyGroupBox.Controls.Add(this.label_proxy_username);
            this.customProxyGroupBox.Controls.Add(this.label_proxy_port);
            this.customProxyGroupBox.Controls.Add(this.label_proxy_host);
            this.customProxyGroupBox.Controls.Add(this.proxyPasswordTextBox);
            this.customProxyGroupBox.Controls.Add(this.proxyUsernameTextBox);
            this.customProxyGroupBox.Controls.Add(this.proxyPortTextBox);
            this.customProxyGroupBox.Controls.Add(this.proxyHostTextBox);
            resources.ApplyResources(this.customProxyGroupBox, "customProxyGroupBox");
            this.customProxyGroupBox.Name = "customProxyGroupBox";
            this.customProxyGroupBox.TabStop = false;
            // 
            // label_proxy_password
            // 
            resources.ApplyResources(this.label_proxy_password, "label_proxy_password");
            this.label_proxy_password.Name = "label_proxy_password";
            this.label_proxy_password.Tag = "";
            // 
            // label_proxy_username
            // 
            resources.ApplyResources(this.label_proxy_username, "label_proxy_username");
            this.label_proxy_username.Name = "label_proxy_username";
            this.label_proxy_username.Tag = "";
            // 
            // label_proxy_port
            // 
            resources.ApplyResources(this.label_proxy_port, "label_proxy_port");
            this.label_proxy_port.Name = "label_proxy_port";
            this.label_proxy_port.Tag = "";
            // 
            // label_proxy_host
            // 
            resources.ApplyResources(this.label_proxy_host, "label_proxy_host");
            this.label_proxy_host.Name = "label_proxy_host";
            this.label_proxy_host.Tag = "";
            // 
            // proxyPasswordTextBox
            // 
            resources.ApplyResources(this.proxyPasswordTextBox, "proxyPasswordTextBox");
            this.proxyPasswordTextBox.Name = "proxyPasswordTextBox";
            this.proxyPasswordTextBox.Tag = "";
            this.proxyPasswordTextBox.UseSystemPasswordChar = true;
            // 
            // proxyUsernameTextBox
            // 
            resources.ApplyResources(this.proxyUsernameTextBox, "proxyUsernameTextBox");
            this.proxyUsernameTextBox.Name = "proxyUsernameTextBox";
            this.proxyUsernameTextBox.Tag = "";
            // 
            // proxyPortTextBox
            // 
            resources.ApplyResources(this.proxyPortTextBox, "proxyPortTextBox");
            this.proxyPortTextBox.Name = "proxyPortTextBox";
            this.proxyPortTextBox.Tag = "";
            // 
            // proxyHostTextBox
            // 
            resources.ApplyResources(this.proxyHostTextBox, "proxyHostTextBox");
            this.proxyHostTextBox.Name = "proxyHostTextBox";
            this.proxyHostTextBox.Tag = "";
            // 
            // label_system_proxy_settings
            // 
            resources.ApplyResources(this.label_system_proxy_settings, "label_system_proxy_settings");
            this.label_system_proxy_settings.Name = "label_system_proxy_settings";
            // 
            // behindProxyCheckBox
            // 
            resources.ApplyResources(this.behindProxyCheckBox, "behindProxyCheckBox");
            this.behindProxyCheckBox.Name = "behindProxyCheckBox";
            this.behindProxyCheckBox.UseVisualStyleBackColor = true;
            this.behindProxyCheckBox.CheckedChanged += new System.EventHandler(this.behindProxyCheckBox_CheckedChanged);
            // 
            // groupBox_agent_perf_settings
            // 
            this.groupBox_agent_perf_settings.Controls.Add(this.groupBoxMetricTraceOpti);
            this.groupBox_agent_perf_settings.Controls.Add(this.checkBoxEnableMetricCollThreshold);
            this.groupBox_agent_perf_settings.Controls.Add(this.label_data_coll_interval_units);
            this.groupBox_agent_perf_settings.Controls.Add(this.dataCollectionIntervalText);
            this.groupBox_agent_perf_settings.Controls.Add(this.label_data_coll_interval);
            this.groupBox_agent_perf_settings.Controls.Add(this.label_specify_windows_service_time_interval);
            this.groupBox_agent_perf_settings.Controls.Add(this.label_metric_interval_units);
            this.groupBox_agent_perf_settings.Controls.Add(this.trackMetricInervalText);
            this.groupBox_agent_perf_settings.Controls.Add(this.label_metric_interval);
            this.groupBox_agent_perf_settings.Controls.Add(this.label_specify_time_interval);
            resources.ApplyResources(this.groupBox_agent_perf_settings, "groupBox_agent_perf_settings");
            this.groupBox_agent_perf_settings.Name = "groupBox_agent_perf_settings";
            this.groupBox_agent_perf_settings.TabStop = false;
            // 
            // groupBoxMetricTraceOpti
            // 
            this.groupBoxMetricTraceOpti.Controls.Add(this.labelTraceCollRestInterval);
            this.groupBoxMetricTraceOpti.Controls.Add(this.labelTraceCollectionThreshold);
            this.groupBoxMetricTraceOpti.Controls.Add(this.labelMetricCollRestInterval);
            this.groupBoxMetricTraceOpti.Controls.Add(this.labelMetricCollectionThreshold);
            this.groupBoxMetricTraceOpti.Controls.Add(this.textBoxtraceCollRestInterval);
            this.groupBoxMetricTraceOpti.Controls.Add(this.textBoxTraceCollThreshold);
            this.groupBoxMetricTraceOpti.Controls.Add(this.textBoxMetricCollRestInterval);
            this.groupBoxMetricTraceOpti.Controls.Add(this.textBoxMetricCollThreshold);
            resources.ApplyResources(this.groupBoxMetricTraceOpti, "groupBoxMetricTraceOpti");
            this.groupBoxMetricTraceOpti.Name = "groupBoxMetricTraceOpti";
            this.groupBoxMetricTraceOpti.TabStop = false;
            // 
            // labelTraceCollRestInterval
            // 
            resources.ApplyResources(this.labelTraceCollRestInterval, "labelTraceCollRestInterval");
            this.labelTraceCollRestInterval.Name = "labelTraceCollRestInterval";
            // 
            // labelTraceCollectionThreshold
            // 
            resources.ApplyResources(this.labelTraceCollectionThreshold, "labelTraceCollectionThreshold");
            this.labelTraceCollectionThreshold.Name = "labelTraceCollectionThreshold";
            // 
            // labelMetricCollRestInterval
            // 
            resources.ApplyResources(this.labelMetricCollRestInterval, "labelMetricCollRestInterval");
            this.labelMetricCollRestInterval.Name = "labelMetricCollRestInterval";
            // 
            // labelMetricCollectionThreshold
            // 
            resources.ApplyResources(this.labelMetricCollectionThreshold, "labelMetricCollectionThreshold");
            this.labelMetricCollectionThreshold.Name = "labelMetricCollectionThreshold";
            // 
            // textBoxtraceCollRestInterval
            // 
            resources.ApplyResources(this.textBoxtraceCollRestInterval, "textBoxtraceCollRestInterval");
            this.textBoxtraceCollRestInterval.Name = "textBoxtraceCollRestInterval";
            // 
            // textBoxTraceCollThreshold
            // 
            resources.ApplyResources(this.textBoxTraceCollThreshold, "textBoxTraceCollThreshold");
            this.textBoxTraceCollThreshold.Name = "textBoxTraceCollThreshold";
            // 
            // textBoxMetricCollRestInterval
            // 
            resources.ApplyResources(this.textBoxMetricCollRestInterval, "textBoxMetricCollRestInterval");
            this.textBoxMetricCollRestInterval.Name = "textBoxMetricCollRestInterval";
            // 
            // textBoxMetricCollThreshold
            // 
            resources.ApplyResources(this.textBoxMetricCollThreshold, "textBoxMetricCollThreshold");
            this.textBoxMetricCollThreshold.Name = "textBoxMetricCollThreshold";
            this.textBoxMetricCollThreshold.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            // 
            // checkBoxEnableMetricCollThreshold
            // 
            resources.ApplyResources(this.checkBoxEnableMetricCollThreshold, "checkBoxEnableMetricCollThreshold");
            this.checkBoxEnableMetricCollThreshold.Name = "checkBoxEnableMetricCollThreshold";
            this.checkBoxEnableMetricCollThreshold.UseVisualStyleBackColor = true;
            this.checkBoxEnableMetricCollThreshold.CheckedChanged += new System.EventHandler(this.checkBoxEnableMetricCollThreshold_CheckedChanged);
            // 
            // label_data_coll_interval_units
            // 
            resources.ApplyResources(this.label_data_coll_interval_units, "label_data_coll_interval_units");
            this.label_data_coll_interval_units.Name = "label_data_coll_interval_units";
            // 
            // dataCollectionIntervalText
            // 
            resources.ApplyResources(this.dataCollectionIntervalText, "dataCollectionIntervalText");
            this.dataCollectionIntervalText.Name = "dataCollectionIntervalText";
            this.dataCollectionIntervalText.Tag = "";
            // 
            // label_data_coll_interval
            // 
            resources.ApplyResources(this.label_data_coll_interval, "label_data_coll_interval");
            this.label_data_coll_interval.Name = "label_data_coll_interval";
            this.label_data_coll_interval.Tag = "";
            // 
            // label_specify_windows_service_time_interval
            // 
            resources.ApplyResources(this.label_specify_windows_service_time_interval, "label_specify_windows_service_time_interval");
            this.label_specify_windows_service_time_interval.Name = "label_specify_windows_service_time_interval";
            this.label_specify_windows_service_time_interval.Tag = "";
            // 
            // label_metric_interval_units
            // 
            resources.ApplyResources(this.label_metric_interval_units, "label_metric_interval_units");
            this.label_metric_interval_units.Name = "label_metric_interval_units";
            // 
            // trackMetricInervalText
            // 
            resources.ApplyResources(this.trackMetricInervalText, "trackMetricInervalText");
            this.trackMetricInervalText.Name = "trackMetricInervalText";
            this.trackMetricInervalText.Tag = "";
            // 
            // label_metric_interval
            // 
            resources.ApplyResources(this.label_metric_interval, "label_metric_interval");
            this.label_metric_interval.Name = "label_metric_interval";
            this.label_metric_interval.Tag = "";
            // 
            // label_specify_time_interval
            // 
            resources.ApplyResources(this.label_specify_time_interval, "label_specify_time_interval");
            this.label_specify_time_interval.Name = "label_specify_time_interval";
            this.label_specify_time_interval.Tag = "";
            // 
            // SaveAndClose
            // 
            resources.ApplyResources(this.SaveAndClose, "SaveAndClose");
            this.SaveAndClose.Name = "SaveAndClose";
            this.SaveAndClose.UseVisualStyleBackColor = true;
            this.SaveAndClose.Click += new System.EventHandler(this.SaveAndClose_Click);
            // 
            // DotnetAgentConfigForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.SaveAndClose);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DotnetAgentConfigForm";
            this.TopMost = true;
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.groupBox_logging.ResumeLayout(false);
            this.groupBox_logging.PerformLayout();
            this.groupBox3_application_name.ResumeLayout(false);
            this.groupBox3_application_name.PerformLayout();
            this.groupBox_settings.ResumeLayout(false);
            this.groupBox_settings.PerformLayout();
            this.groupBox_appmanager_settings.ResumeLayout(false);
            this.groupBox_appmanager_settings.PerformLayout();
            this.groupBoxSite24x7Settings.ResumeLayout(false);
            this.groupBoxSite24x7Settings.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.proxyAuthGroupBox.ResumeLayout(false);
            this.proxyAuthGroupBox.PerformLayout();
            this.customProxyGroupBox.ResumeLayout(false);
            this.customProxyGroupBox.PerformLayout();
            this.groupBox_agent_perf_settings.ResumeLayout(false);
            this.groupBox_agent_perf_settings.PerformLayout();
            this.groupBoxMetricTraceOpti.ResumeLayout(false);
            this.groupBoxMetricTraceOpti.PerformLayout();
            this.ResumeLayout(false);
        }
        
		/// <summary>
		/// The order matters. Seti18n sets placeholder texts, the toggles below sync dependent
		/// controls, and ReadConfigFile runs last so stored values override both.
		/// </summary>
		public DotnetAgentConfigForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Must follow InitializeComponent, because it touches group and license controls that
			// method creates.
			CheckCustomizedDialog();
			Seti18n();
			
            // CheckedChanged fires only on a real change. Setting false and then true makes the
            // handler run at least once, so the combo, log-dir box and localized text match the
            // final checked state.
            enableLogsCheckBox.Checked = false;
            enableLogsCheckBox.Checked = true;

            
			// The item order fixes the indices: 0 off, 1 critical error, 2 error, 3 info and 4
			// debug. The SelectedIndex below depends on this order.
			logs_comboBox.Items.Add(LocalizationManager.GetString("log_level_off"));
			logs_comboBox.Items.Add(LocalizationManager.GetString("log_level_critical_error"));
			logs_comboBox.Items.Add(LocalizationManager.GetString("log_level_error"));
			logs_comboBox.Items.Add(LocalizationManager.GetString("log_level_info"));
            logs_comboBox.Items.Add(LocalizationManager.GetString("log_level_debug"));
			// Index 2 is the error level. It remains selected when the stored level in
			// ReadConfigFile matches no item.
			logs_comboBox.SelectedIndex = 2;

            // This is the same toggle trick. The state ends unchecked, so the handler disables the
            // custom proxy group and empties the password box.
            behindProxyCheckBox.Checked = true;
            behindProxyCheckBox.Checked = false;

            // This forces the handler to run so the optimisation group starts disabled.
            checkBoxEnableMetricCollThreshold.Checked = true;
            checkBoxEnableMetricCollThreshold.Checked = false;
            // Makes the proxy group visible explicitly, whatever the resource file set.
            proxyAuthGroupBox.Visible = true;

			ReadConfigFile ();
		}

		/// <summary>
		/// The license key controls are hidden, but ReadConfigFile still loads the key and Save
		/// still writes it back, so the value round-trips unseen.
		/// </summary>
		private void CheckCustomizedDialog()
		{
			// Hides only the inner group that holds the key controls. The host, port and HTTPS
			// controls in the outer group stay visible.
			groupBox_appmanager_settings.Visible = true;
            groupBoxSite24x7Settings.Visible = false;
            labelLicenseKey.Visible = false;
            textBoxLicenseKey.Visible = false;
			labelLicenseKeyDesc.Visible = false;
		}

		/// <summary>
		/// Replaces the resource-file captions with strings from LocalizationManager, one lookup
		/// per control. Several labels share a key: seconds for every unit label, and host_or_ip
		/// and port for both the server and the proxy fields. The enable_logs caption set here is
		/// replaced again each time the logs checkbox handler runs.
		/// </summary>
		private void Seti18n()
		{
            string strCompanyName = LocalizationManager.GetString("company_name");

		    labelLicenseKeyDesc.Text = LocalizationManager.GetString("license_key_desc_settings");
            labelLicenseKey.Text = LocalizationManager.GetString("license_key_settings");

			this.Text = LocalizationManager.GetString("dotnet_agent_config");
			
			tabPage1.Text = LocalizationManager.GetString("apminsight_configurations");

			// Both group titles join the company name and the settings string with one space. The
			// inner group is hidden by CheckCustomizedDialog.
			groupBox_appmanager_settings.Text = LocalizationManager.GetString("company_name")
                + " " + LocalizationManager.GetString("settings");
            groupBoxSite24x7Settings.Text = LocalizationManager.GetString("company_name")
                + " " + LocalizationManager.GetString("settings");

			label1_apmsettings.Text = LocalizationManager.GetString("Specify_host_and_port");
			label2_host_or_ip.Text = LocalizationManager.GetString("host_or_ip");
			label3_port.Text = LocalizationManager.GetString("port");

			groupBox3_application_name.Text = LocalizationManager.GetString("application_name");
			label_application_name_explanation.Text = LocalizationManager.GetString("logical_name_explanation");
			label_specifiy_app_name.Text = LocalizationManager.GetString("specify_app_name");
            // This is a placeholder only. ReadConfigFile replaces it unless reading fails before
            // reaching this field.
            textBoxAppName.Text = LocalizationManager.GetString("my_application");

			groupBox_settings.Text = LocalizationManager.GetString("settings");
            label_apdex_threshold.Text = LocalizationManager.GetString("apdex_threshold");
            label_apdex_threshold_unit.Text = LocalizationManager.GetString("seconds");

			checkBoxsqlSt.Text = LocalizationManager.GetString("capture_sql_db_queries");
            checkBoxEnableSlowTransaction.Text = LocalizationManager.GetString("enable_transaction_tracing");

            label_transaction_trace_threshold.Text = LocalizationManager.GetString("transaction_trace_threshold");
			label_transaction_threshold_unit.Text = LocalizationManager.GetString("seconds");

            label_stack_threshold_sql.Text = LocalizationManager.GetString("stack_threshold_sql");
			label_stack_trace_threshold_sql_unit.Text = LocalizationManager.GetString("seconds");

			groupBox_logging.Text = LocalizationManager.GetString("logging");
			label_logging_explanation.Text = LocalizationManager.GetString("logging_explanation");
			enableLogsCheckBox.Text = LocalizationManager.GetString("enable_logs");
			label_log_level.Text = LocalizationManager.GetString("log_level");

			SaveAndClose.Text = LocalizationManager.GetString("save");
			label_logdir_root_folder.Text = LocalizationManager.GetString("log_dir_root_folder");
			tabPage2.Text = LocalizationManager.GetString("advanced");
			groupBox_agent_perf_settings.Text = LocalizationManager.GetString("agent_perf_settings");
			label_specify_time_interval.Text = LocalizationManager.GetString("specify_time_interval_metric");
			// Appends the company name after the windows-service interval text, separated by a
			// space.
			label_specify_windows_service_time_interval.Text = LocalizationManager.GetString("specify_time_interval_windows_service") + " " + LocalizationManager.GetString("company_name");
			label_metric_interval_units.Text = LocalizationManager.GetString("seconds");
			label_data_coll_interval_units.Text = LocalizationManager.GetString("seconds");

			proxyAuthGroupBox.Text = LocalizationManager.GetString("proxy_auth");
			label_system_proxy_settings.Text = LocalizationManager.GetString("sys_proxy_settings");
			behindProxyCheckBox.Text = LocalizationManager.GetString("behind_proxy");
			customProxyGroupBox.Text = LocalizationManager.GetString("custom_proxy_settings");
			
			label_proxy_host.Text = LocalizationManager.GetString("host_or_ip");
			label_proxy_port.Text = LocalizationManager.GetString("port");
			label_proxy_username.Text = LocalizationManager.GetString("username");
			label_proxy_password.Text = LocalizationManager.GetString("password");

            checkBoxEnableMetricCollThreshold.Text = LocalizationManager.GetString("enable_metric_trace_coll_opti");
            groupBoxMetricTraceOpti.Text = LocalizationManager.GetString("metric_trace_coll_opti_settings");
            labelMetricCollectionThreshold.Text = LocalizationManager.GetString("metric_coll_threshold");
            labelMetricCollRestInterval.Text = LocalizationManager.GetString("metric_coll_rest_interval");
            labelTraceCollectionThreshold.Text = LocalizationManager.GetString("trace_coll_threshold");
            labelTraceCollRestInterval.Text = LocalizationManager.GetString("trace_coll_rest_interval");
		}

        /// <summary>
        /// Stored times are in milliseconds, and the dialog shows seconds. Any exception stops
        /// loading at that point, and the remaining controls keep their defaults. It is logged
        /// only.
        /// </summary>
        private void ReadConfigFile()
        {
            try
            {
                // A 64-bit process reads the x64 variable, and a 32-bit one reads the x86
                // variable, both at machine scope. If the variable is unset, the null concatenates
                // as empty, giving a path rooted at the current drive.
                string envPath = System.Environment.GetEnvironmentVariable((IntPtr.Size == 8) ? "APM_INSIGHT_NET_INS_PATHx64" : "APM_INSIGHT_NET_INS_PATHx86", EnvironmentVariableTarget.Machine);
                // For example, with the variable set to C:\Agent the path is
                // C:\Agent\DotNetAgent\apminsight.conf.
                string confFilePath = envPath + @"\DotNetAgent\apminsight.conf";
                // Every value below is read from this object. If constructing it throws, no
                // control is changed and the constructor defaults stay.
                DotNetAgentConfig config = new DotNetAgentConfig(confFilePath);

                textBoxLicenseKey.Text = config.LicenseKey;
                textBoxAppName.Text =  config.ApplicationName;
                textBoxApmHost.Text = config.ApmHost;
                textBoxApmPort.Text = config.ApmPort.ToString();
                // This converts milliseconds to seconds, for example 500 -> "0.5". The decimal
                // separator follows the current culture.
                textBoxApdexThreshold.Text = (config.ApdexT / 1000.0f).ToString();

                // Assigning this fires the slow-transaction handler only when the value differs
                // from the designer default of checked. In that case both threshold boxes are
                // disabled.
                checkBoxEnableSlowTransaction.Checked = config.IsSTEnabled;
                textBoxTransactionTraceThreshold.Text = (config.STT / 1000.0f).ToString();

                // The box is shown only when BackgroundTransaction is true, and it then displays
                // "true".
                if(config.BackgroundTransaction)
                {
                    textBoxAgentTest.Visible= config.BackgroundTransaction;
                    textBoxAgentTest.Text = Convert.ToString(config.BackgroundTransaction).ToLower();
                }
                else
                {
                    // The value is false here, so the box is hidden and its text stays as the
                    // resources set it.
                    textBoxAgentTest.Visible = config.BackgroundTransaction;
                }

                textBoxSqlStThreshold.Text = (config.SqlTraceT / 1000.0f).ToString();
                checkBoxsqlSt.Checked = config.CanCaptureSql;

                string strLogLevel = config.LogLevel;
                if (string.IsNullOrEmpty(strLogLevel))
                {
                    // A null or empty stored level falls back to the default constant before it is
                    // matched against the combo items.
                    strLogLevel = BasicTypesConstants.LOG_LEVEL_DV;
                }

                // The match is by item text. It selects only when a localized log-level label
                // equals the stored string, such as "INFO".
                logs_comboBox.SelectedItem = strLogLevel;
                // The constructor left this checked, so the handler fires only for false. It then
                // disables the combo, the log-dir box and the browse button.
                enableLogsCheckBox.Checked = config.EnableLogs;
                // The directory is shown as stored, without ValidateLogDir. Validation runs only
                // when a folder is picked with the browse button.
                textBox_LogDir.Text = config.LogDir;

                // 60000 ms is shown as "60".
                trackMetricInervalText.Text = (config.TrackMetricInterval / 1000.0f).ToString();
                // The same conversion as above applies: a stored 30000 shows as 30.
                dataCollectionIntervalText.Text = (config.DataCollectionInterval / 1000.0f).ToString();
                useHttpsCheckBox.Checked = config.HttpsProtocol;

                // This is set before the fields are filled. When unchecked, the handler empties
                // the password box, so filling first would lose the value.
                behindProxyCheckBox.Checked = config.IsBehindProxy;
                if (config.IsBehindProxy)
                {
                    proxyHostTextBox.Text = config.ProxyServerHost;
                    proxyPortTextBox.Text = config.ProxyServerPort.ToString();
                    proxyUsernameTextBox.Text = config.ProxyAuthUser;
                    // This pairs with EncryptPassword in Save. The textbox holds the plain
                    // password while the dialog is open.
                    proxyPasswordTextBox.Text = PasswordConverter.DecryptPassword(config.ProxyAuthPassword);
                }
                else
                {
                    proxyHostTextBox.Text = string.Empty;
                    proxyPortTextBox.Text = string.Empty;
                    proxyUsernameTextBox.Text = string.Empty;
                    proxyPasswordTextBox.Text = string.Empty;
                }

                // The constructor left this unchecked, so the handler fires only for true, and
                // that enables the optimisation group.
                checkBoxEnableMetricCollThreshold.Checked = config.EnableMetricTraceCollectionOptimisation;
                // The optimisation values are shown as stored, with no unit conversion.
                textBoxMetricCollThreshold.Text = Convert.ToString(config.MetricCollectionThreshold);
                textBoxMetricCollRestInterval.Text = Convert.ToString(config.MetricCollectionRestInterval);
                textBoxTraceCollThreshold.Text = Convert.ToString(config.TraceCollectionThreshold);
                textBoxtraceCollRestInterval.Text = Convert.ToString(config.TraceCollectionRestInterval);
                
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while reading config file. {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
        }     

		/// <summary>
		/// Close runs after Save returns. Any message box from WriteToFile is modal, so it is
		/// dismissed before the form closes.
		/// </summary>
		private void SaveAndClose_Click(object sender, System.EventArgs e)
		{
            // Save catches its own exceptions, so the dialog closes whether or not writing
            // succeeded.
            Save();
            Close();
		}

        /// <summary>
        /// First the raw control texts go into properties. Then they are read back through
        /// PropertyFileReader with fallbacks. Finally WriteToFile runs, even if this block threw
        /// part-way.
        /// </summary>
        private void Save()
        {
            try
            {
                // The license key is never normalized in the second pass below.
                properties["license.key"] = textBoxLicenseKey.Text;
                properties["application.name"] = textBoxAppName.Text;
                properties["apm.host"] = textBoxApmHost.Text;
                properties["apm.port"] = textBoxApmPort.Text;
                properties["apdex.threshold"] = textBoxApdexThreshold.Text;
                // Booleans are stored in their .NET ToString form, True or False.
                properties["transaction.trace.enabled"] = checkBoxEnableSlowTransaction.Checked.ToString();
                properties["transaction.trace.threshold"] = textBoxTransactionTraceThreshold.Text;
                // This stores the displayed item text, so the saved level is the localized label.
                properties["apminsight.log.level"] = logs_comboBox.SelectedItem.ToString();
                // enable.logs is not passed through the reader in the second pass, so it keeps the
                // True or False text.
                properties["enable.logs"] = enableLogsCheckBox.Checked.ToString();
                // The log directory is written as typed and is not validated or normalized
                // afterwards.
                properties["apminsight.log.dir"] = textBox_LogDir.Text;
                properties["transaction.trace.sql.stacktrace.threshold"] = textBoxSqlStThreshold.Text;
                properties["sql.capture.enabled"] = checkBoxsqlSt.Checked.ToString();
                // Entered in seconds. The second pass keeps seconds, so 60 is written back as the
                // float's ToString of 60.
                properties["track.metric.interval"] = trackMetricInervalText.Text;
                properties["data.collection.interval"] = dataCollectionIntervalText.Text;
                properties["apm.protocol.https"] = useHttpsCheckBox.Checked.ToString();

                properties["behind.proxy"] = behindProxyCheckBox.Checked.ToString();
                // When the box is unchecked, the host, port and user may still hold text in the
                // UI. Only the checked branch writes them.
                if (behindProxyCheckBox.Checked)
                {
                    properties["proxy.server.host"] = proxyHostTextBox.Text;
                    properties["proxy.server.port"] = proxyPortTextBox.Text;
                    properties["proxy.auth.username"] = proxyUsernameTextBox.Text;

                    string encryptedPassword = string.Empty;
                    // An empty password is written as an empty value instead of being encrypted.
                    if (!string.IsNullOrEmpty(proxyPasswordTextBox.Text))
                    {
                        encryptedPassword = PasswordConverter.EncryptPassword(proxyPasswordTextBox.Text);
                    }
                    properties["proxy.auth.password"] = encryptedPassword;
                }
                else
                {
                    // The keys are written empty rather than removed, so previous proxy values are
                    // overwritten.
                    properties["proxy.server.host"] = string.Empty;
                    properties["proxy.server.port"] = string.Empty;
                    properties["proxy.auth.username"] = string.Empty;
                    properties["proxy.auth.password"] = string.Empty;
                }

                // The flag itself is normalized nowhere below and keeps its True or False text.
                properties["enable.metric.trace.collection.optimisation"] = checkBoxEnableMetricCollThreshold.Checked.ToString();

                // These four values are written as typed. Unlike the keys below, they get no
                // normalization pass.
                if (checkBoxEnableMetricCollThreshold.Checked) {
                    properties["metric.collection.threshold"] = textBoxMetricCollThreshold.Text;
                    properties["metric.collection.rest.interval"] = textBoxMetricCollRestInterval.Text;
                    properties["trace.collection.threshold"] = textBoxTraceCollThreshold.Text;
                    properties["trace.collection.rest.interval"] = textBoxtraceCollRestInterval.Text;
                }
                else
                {
                    properties["metric.collection.threshold"] = string.Empty;
                    properties["metric.collection.rest.interval"] = string.Empty;
                    properties["trace.collection.threshold"] = string.Empty;
                    properties["trace.collection.rest.interval"] = string.Empty;
                }

                // Re-reading replaces each typed value with the reader's typed result or its
                // fallback. For example, the port becomes the GetIntProperty result, and 9090 is
                // its fallback. Thresholds stay in seconds, as entered.
                PropertyFileReader propertyFile = new PropertyFileReader(properties);
                properties["application.name"] = propertyFile.GetStringProperty("application.name", BasicTypesConstants.APPLICATION_NAME_DV);
                properties["apm.host"] = propertyFile.GetStringProperty("apm.host", BasicTypesConstants.APM_HOST_DV);
                properties["apm.port"] = propertyFile.GetIntProperty("apm.port", BasicTypesConstants.APM_PORT_DV).ToString();
                // An apdex value entered as 0.5 is written back as the float's ToString, still in
                // seconds.
                properties["apdex.threshold"] = propertyFile.GetFloatProperty("apdex.threshold", BasicTypesConstants.APDEX_THRESHOLD_DV).ToString();
                properties["transaction.trace.enabled"] = propertyFile.GetBooleanProperty("transaction.trace.enabled", BasicTypesConstants.TRANSACTION_TRACE_ENABLED_DV).ToString();
                properties["transaction.trace.threshold"] = propertyFile.GetFloatProperty("transaction.trace.threshold", BasicTypesConstants.TRANSACTION_TRACE_THRESHOLD_DV).ToString();
                properties["apminsight.log.level"] = propertyFile.GetStringProperty("apminsight.log.level", BasicTypesConstants.LOG_LEVEL_DV);
                properties["transaction.trace.sql.stacktrace.threshold"] = propertyFile.GetFloatProperty("transaction.trace.sql.stacktrace.threshold", BasicTypesConstants.SQL_STACKTRACE_THRESHOLD_DV).ToString();
                properties["sql.capture.enabled"] = propertyFile.GetBooleanProperty("sql.capture.enabled", BasicTypesConstants.SQL_CAPTURE_ENABLED_DV).ToString();
                properties["track.metric.interval"] = propertyFile.GetFloatProperty("track.metric.interval", BasicTypesConstants.TRACK_METRIC_INTERVAL_DV).ToString();
                properties["data.collection.interval"] = propertyFile.GetFloatProperty("data.collection.interval", BasicTypesConstants.DATA_COLLECTION_INTERVAL_DV).ToString();
                properties["apm.protocol.https"] = propertyFile.GetBooleanProperty("apm.protocol.https", BasicTypesConstants.APM_PROTOCOL_HTTPS_DV).ToString();
                // behind.proxy is normalized, but the proxy host, port, user and password keys
                // keep the text set above.
                properties["behind.proxy"] = propertyFile.GetBooleanProperty("behind.proxy", BasicTypesConstants.BEHIND_PROXY_DV).ToString();


            }
            catch (Exception ex)
            {
                // If an exception lands here, keys after the failing line keep their raw control
                // text, and keys before it keep their normalized form.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while reading config file. {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
            // This runs outside the try, so properties are written with whatever was set before
            // any exception.
            WriteToFile();
        }

        /// <summary>
        /// Writes the dictionary and, when that succeeds, copies the main config to the agent.
        /// Three cases stop with a message box instead: the replace fails, the agent's config
        /// directory is missing, or the main file is absent after the replace.
        /// </summary>
        private void WriteToFile()
        {
            try
            {
                // This uses the same path resolution as ReadConfigFile, and the two must agree for
                // a save to reach the file that was loaded.
                string envPath = System.Environment.GetEnvironmentVariable((IntPtr.Size == 8) ? "APM_INSIGHT_NET_INS_PATHx64" : "APM_INSIGHT_NET_INS_PATHx86", EnvironmentVariableTarget.Machine);

                string configFilePath = envPath + @"\DotNetAgent\apminsight.conf";
                // The installer conf sits beside the main one in the same DotNetAgent folder.
                string configInstallerFilePath = envPath + @"\DotNetAgent\apminsight_installer.conf";

                // The writer holds the installer conf path, while ReplaceProperties is given the
                // main conf path.
                PropertyFileWriter propertyFileWriter = new PropertyFileWriter(properties, configInstallerFilePath);
                
                // A failure here is shown, and the old apminsight.conf is not copied to the agents.
                try
                {
                    propertyFileWriter.ReplaceProperties(configFilePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Settings not saved: " + ex.Message);
                    return;
                }

                // The destination file path and the directory checked below come from two separate
                // AgentUtility calls.
                string agentConfURIPath = AgentUtility.GetConfigPath();

                // Without the agent's config directory, nothing is copied. The message is shown
                // and the method returns.
                if (!Directory.Exists(AgentUtility.GetConfigDirPath()))
                {
                    MessageBox.Show("Config dir does not exist");
                    return;
                }

                // Checking first means a missing main file is reported in a message box, so
                // File.Copy does not throw FileNotFoundException.
                if (File.Exists(configFilePath))
                {
                    // The true argument overwrites an existing agent config.
                    File.Copy(configFilePath, agentConfURIPath, true);
                }
                else
                {
                    MessageBox.Show("Source file not found");
                }

            }
            catch (Exception ex)
            {
                // Failures in path lookup or in the copy land here and are logged, not shown to
                // the user.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while writing to file. {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
        }

		/// <summary>
		/// Returns the live dictionary, not a copy. Values reflect the last Save, or it is empty if
		/// none happened.
		/// </summary>
		public StringDictionary InstallerProperties
		{
			get
			{
				return properties;
			}
		}

        private void checkBoxsqlSt_CheckedChanged(object sender, EventArgs e)
        {

        }

		/// <summary>
		/// Both the transaction and SQL stack-trace threshold boxes follow this checkbox. Turning
		/// tracing off therefore greys out the SQL threshold, while the SQL capture checkbox stays
		/// usable.
		/// </summary>
		private void checkBoxEnableSlowTransaction_CheckedChanged(object sender, System.EventArgs e)
		{
			textBoxSqlStThreshold.Enabled = (sender as CheckBox).Checked;
			textBoxTransactionTraceThreshold.Enabled = (sender as CheckBox).Checked;
		}
	
		/// <summary>
		/// An unchecked box gets the caption Disable and a checked one gets Enable. These captions
		/// are fixed English text and are not localized.
		/// </summary>
		private void EnableDisableCheckBox(object sender)
		{
			CheckBox checkBox = sender as CheckBox;

			if(checkBox.Checked == false)
			{
				checkBox.Text = "Disable";
			}
			else
			{
				checkBox.Text = "Enable";
			}
		}

		/// <summary>
		/// Unchecking clears only the password. Host, port and user stay visible but disabled.
		/// </summary>
		private void behindProxyCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			// Disabling the group greys out all eight of its child labels and text boxes at once.
			CheckBox checkBox = sender as CheckBox;
			
			if (checkBox.Checked == true)
			{
				customProxyGroupBox.Enabled = true;
			}
			else
			{
				customProxyGroupBox.Enabled = false;
				proxyPasswordTextBox.Text = string.Empty;
			}
		}

        /// <summary>
        /// The checkbox caption switches between the enable and disable strings to show the current
        /// state.
        /// </summary>
        private void enableLogsCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            // Runs for user clicks, for the constructor's toggles and for the assignment in
            // ReadConfigFile.
            CheckBox checkBox = sender as CheckBox;

            if (checkBox.Checked == true)
            {
                checkBox.Text = LocalizationManager.GetString("enable_logs");
                logs_comboBox.Enabled = true;
                textBox_LogDir.Enabled = true;
                button_logdir.Enabled = true;
            }
            else
            {
                checkBox.Text = LocalizationManager.GetString("disable_logs");
                logs_comboBox.Enabled = false;
                textBox_LogDir.Enabled = false;
                button_logdir.Enabled = false;
            }
        }

        /// <summary>
        /// Cancelling leaves the box unchanged. A path returned by the dialog is non-empty, so
        /// ValidateLogDir does not take its default-directory branch here, and the box keeps the
        /// picked path.
        /// </summary>
        private void button_logdir_Click(object sender, EventArgs e)
        {
            var folderDialog = new FolderBrowserDialog();
            var result = folderDialog.ShowDialog(this);
            if (result == DialogResult.OK)
            {
                textBox_LogDir.Text = folderDialog.SelectedPath;
                ValidateLogDir(textBox_LogDir.Text);
            }
        }

        /// <summary>
        /// An empty path makes CreateDirectory throw, which falls back to DefaultLogDir. The
        /// returned string is the path actually used. A non-empty path that fails is reported and
        /// returned unchanged.
        /// </summary>
        private string ValidateLogDir(string logDir)
        {
            try
            {
                CreateDirectory(logDir);
            }
            catch (Exception e)
            {
                if (string.IsNullOrEmpty(logDir))
                {
                    logDir = DefaultLogDir;
                    // This call is outside any catch, so a failure creating the default directory
                    // propagates to the caller.
                    CreateDirectory(logDir);
                }
                else
                {
                    MessageBox.Show("Exception occured while Validating log dir." + "log: " + logDir + "ex: " + e.Message);
                }
            }
            return logDir;

        }

        /// <summary>
        /// Static and touches no form state, so it serves both the picked path and the default
        /// directory.
        /// </summary>
        private static void CreateDirectory(string logDir)
        {
            // The message appears only when a directory is actually created.
            if (!Directory.Exists(logDir))
            {
                // Directory.CreateDirectory also creates any missing parent directories.
                Directory.CreateDirectory(logDir);
                MessageBox.Show("Creating directory.." + logDir);
            }
        }

        /// <summary>
        /// For example, with the variable at C:\Agent this yields C:\Agent\AgentLogs. With the
        /// variable unset, it yields \AgentLogs on the current drive.
        /// </summary>
        private string DefaultLogDir
        {
            get
            {
                // This resolves to AgentLogs under the install path, using the same 32/64-bit
                // variable choice as the config file.
                string envPath = System.Environment.GetEnvironmentVariable((IntPtr.Size == 8) ? "APM_INSIGHT_NET_INS_PATHx64" : "APM_INSIGHT_NET_INS_PATHx86", EnvironmentVariableTarget.Machine);
                return envPath + "\\AgentLogs";
            }
        }

        /// <summary>
        /// The group enables only while the box is checked. Save writes the four values empty when
        /// it is unchecked.
        /// </summary>
        private void checkBoxEnableMetricCollThreshold_CheckedChanged(object sender, EventArgs e)
        {
            // The branches together set Enabled to the checkbox's checked state.
            CheckBox checkBox = sender as CheckBox;

            if (checkBox.Checked == true)
            {
                groupBoxMetricTraceOpti.Enabled = true;
            }
            else
            {
                groupBoxMetricTraceOpti.Enabled = false;
            }
        }

        /// <summary>
        /// Attached to the metric threshold box's TextChanged in InitializeComponent. The body is
        /// empty, so typing there triggers nothing.
        /// </summary>
        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }
	}
}
