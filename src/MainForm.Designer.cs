using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Bunifu.UI.WinForms;

namespace CoreTuning
{
	public partial class MainForm
	{
		private System.ComponentModel.IContainer components = null;

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.titleLabel = new Label();
			this.statusLabel = new Label();
			this.progressBar = new ProgressBar();
			this.mainTabs = new BunifuPages();
			this.cpuPage = new TabPage();
			this.gpuPage = new TabPage();
			this.logPage = new TabPage();
			this.settingsTabs = new BunifuPages();
			this.settingsPage = new TabPage();
			this.logListPage = new TabPage();
			this.profilesPage = new TabPage();
			this.resultsPage = new TabPage();
			this.cpuButtons = new FlowLayoutPanel();
			this.gpuButtons = new FlowLayoutPanel();
			this.settingsPanel = new FlowLayoutPanel();
			this.chartPanel = new FlowLayoutPanel();
			this.cpuStartButton = new Button();
			this.cpuTuneButton = new Button();
			this.cpuDiagnosticButton = new Button();
			this.profilesButton = new Button();
			this.cpuBenchmarkButton = new Button();
			this.curveOptimizerButton = new Button();
			this.cpuApplyButton = new Button();
			this.cpuMonitorButton = new Button();
			this.cpuSettingsButton = new Button();
			this.pendingActionButton = new Button();
			this.hybridOcButton = new Button();
			this.pbo2Button = new Button();
			this.rxTunerButton = new Button();
			this.GpuComboBox = new ComboBox();
			this.ProfileComboBox = new ComboBox();
			this.ProfileCheckBox = new CheckBox();
			this.coreGrid = new DataGridView();
			this.profileGrid = new DataGridView();
			this.logBox = new TextBox();
			this.autoApplyCheckBox = new CheckBox();
			this.loggingCheckBox = new CheckBox();
			this.clearStandbyCacheCheckBox = new CheckBox();
			this.StartupApplyCheckBox = new CheckBox();
			this.extraOptionCheck = new CheckBox();
			this.extraModeCheck = new CheckBox();
			this.extraSettingBox = new GroupBox();
			this.extraSettingA = new NumericUpDown();
			this.extraSettingB = new NumericUpDown();
			this.extraSettingC = new NumericUpDown();
			this.extraSettingD = new NumericUpDown();
			this.gameOffsetDropdown = new ComboBox();
			this.freqChart = new Chart();
			this.pptChart = new Chart();
			this.scoreChart = new Chart();
			this.tempChart = new Chart();
			this.vidChart = new Chart();
			this.FormDock = new BunifuFormDock();
			// [controls]
			this.SuspendLayout();
			this.titleLabel.Text = "HYDRA 1.3";
			this.titleLabel.Dock = DockStyle.Top;
			this.titleLabel.Font = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold);
			this.titleLabel.Height = 28;
			this.statusLabel.Dock = DockStyle.Bottom;
			this.statusLabel.Height = 22;
			this.progressBar.Dock = DockStyle.Bottom;
			this.progressBar.Height = 12;
			this.mainTabs.Dock = DockStyle.Fill;
			this.mainTabs.TabPages.AddRange(new TabPage[] { this.cpuPage, this.gpuPage, this.logPage });
			this.cpuPage.Text = "CPU";
			this.gpuPage.Text = "GPU";
			this.logPage.Text = "SETTINGS";
			this.settingsTabs.Dock = DockStyle.Fill;
			this.settingsTabs.TabPages.AddRange(new TabPage[] { this.settingsPage, this.logListPage, this.profilesPage, this.resultsPage });
			this.settingsPage.Text = "OPTIONS";
			this.logListPage.Text = "LOG";
			this.profilesPage.Text = "PROFILES";
			this.resultsPage.Text = "RESULTS";
			this.logPage.Controls.Add(this.settingsTabs);
			this.cpuButtons.Dock = DockStyle.Top;
			this.cpuButtons.Height = 64;
			this.AddButton(this.cpuButtons, this.cpuStartButton, "START");
			this.AddButton(this.cpuButtons, this.cpuTuneButton, "TUNE");
			this.AddButton(this.cpuButtons, this.cpuDiagnosticButton, "DIAGNOSTICS");
			this.AddButton(this.cpuButtons, this.profilesButton, "PROFILES");
			this.AddButton(this.cpuButtons, this.cpuBenchmarkButton, "BENCHMARK");
			this.AddButton(this.cpuButtons, this.curveOptimizerButton, "CURVE OPTIMIZER");
			this.AddButton(this.cpuButtons, this.cpuApplyButton, "APPLY");
			this.AddButton(this.cpuButtons, this.cpuMonitorButton, "MONITOR");
			this.AddButton(this.cpuButtons, this.cpuSettingsButton, "SETTINGS");
			this.AddButton(this.cpuButtons, this.pendingActionButton, "RUN");
			this.AddButton(this.cpuButtons, this.hybridOcButton, "HYBRID OC");
			this.AddButton(this.cpuButtons, this.pbo2Button, "PBO2");
			this.coreGrid.Dock = DockStyle.Left;
			this.coreGrid.Width = 420;
			this.coreGrid.ReadOnly = true;
			this.coreGrid.AllowUserToAddRows = false;
			this.coreGrid.RowHeadersVisible = false;
			this.profileGrid.Dock = DockStyle.Fill;
			this.profileGrid.AllowUserToAddRows = false;
			this.profileGrid.RowHeadersVisible = false;
			this.chartPanel.Dock = DockStyle.Bottom;
			this.chartPanel.Height = 170;
			foreach (Chart chart in new Chart[] { this.freqChart, this.pptChart, this.scoreChart, this.tempChart, this.vidChart })
			{
				chart.Size = new Size(240, 160);
				chart.ChartAreas.Add(new ChartArea("ChartArea1"));
				chart.Series.Add(new Series("Series1") { ChartType = SeriesChartType.Bar });
				this.chartPanel.Controls.Add(chart);
			}
			this.cpuPage.Controls.Add(this.profileGrid);
			this.cpuPage.Controls.Add(this.coreGrid);
			this.cpuPage.Controls.Add(this.chartPanel);
			this.cpuPage.Controls.Add(this.cpuButtons);
			this.gpuButtons.Dock = DockStyle.Top;
			this.gpuButtons.Height = 64;
			this.AddButton(this.gpuButtons, this.rxTunerButton, "RX-TUNER");
			this.GpuComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.ProfileComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.ProfileCheckBox.Text = "Profile";
			this.gpuButtons.Controls.Add(this.GpuComboBox);
			this.gpuButtons.Controls.Add(this.ProfileComboBox);
			this.gpuButtons.Controls.Add(this.ProfileCheckBox);
			this.gpuPage.Controls.Add(this.gpuButtons);
			this.settingsPanel.Dock = DockStyle.Fill;
			this.settingsPanel.FlowDirection = FlowDirection.TopDown;
			this.autoApplyCheckBox.Text = "Apply the profile automatically";
			this.loggingCheckBox.Text = "Write telemetry logs";
			this.clearStandbyCacheCheckBox.Text = "Clear standby cache";
			this.StartupApplyCheckBox.Text = "Apply settings at start-up";
			this.extraOptionCheck.Text = "Extra option";
			this.extraModeCheck.Text = "Extra mode";
			foreach (CheckBox box in new CheckBox[] { this.autoApplyCheckBox, this.loggingCheckBox, this.clearStandbyCacheCheckBox, this.StartupApplyCheckBox, this.extraOptionCheck, this.extraModeCheck })
			{
				box.AutoSize = true;
				this.settingsPanel.Controls.Add(box);
			}
			this.gameOffsetDropdown.DropDownStyle = ComboBoxStyle.DropDownList;
			this.settingsPanel.Controls.Add(this.gameOffsetDropdown);
			this.extraSettingBox.Text = "Extra settings";
			this.extraSettingBox.Size = new Size(300, 140);
			int top = 20;
			foreach (NumericUpDown setting in new NumericUpDown[] { this.extraSettingA, this.extraSettingB, this.extraSettingC, this.extraSettingD })
			{
				setting.Location = new Point(10, top);
				setting.Maximum = 100000;
				top += 28;
				this.extraSettingBox.Controls.Add(setting);
			}
			this.settingsPanel.Controls.Add(this.extraSettingBox);
			this.settingsPage.Controls.Add(this.settingsPanel);
			this.logBox.Multiline = true;
			this.logBox.ReadOnly = true;
			this.logBox.ScrollBars = ScrollBars.Vertical;
			this.logBox.Dock = DockStyle.Fill;
			this.logListPage.Controls.Add(this.logBox);
			this.FormDock.ContainerControl = this;
			// [events]
			this.ClientSize = new Size(1280, 768);
			this.Controls.Add(this.mainTabs);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.titleLabel);
			this.Text = "HYDRA";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}

		private void AddButton(FlowLayoutPanel panel, Button button, string text)
		{
			button.Text = text;
			button.AutoSize = true;
			panel.Controls.Add(button);
		}

		private Label titleLabel;
		private Label statusLabel;
		private ProgressBar progressBar;
		private BunifuPages mainTabs;
		private TabPage cpuPage;
		private TabPage gpuPage;
		private TabPage logPage;
		private BunifuPages settingsTabs;
		private TabPage settingsPage;
		private TabPage logListPage;
		private TabPage profilesPage;
		private TabPage resultsPage;
		private FlowLayoutPanel cpuButtons;
		private FlowLayoutPanel gpuButtons;
		private FlowLayoutPanel settingsPanel;
		private FlowLayoutPanel chartPanel;
		private Button cpuStartButton;
		private Button cpuTuneButton;
		private Button cpuDiagnosticButton;
		private Button profilesButton;
		private Button cpuBenchmarkButton;
		private Button curveOptimizerButton;
		private Button cpuApplyButton;
		private Button cpuMonitorButton;
		private Button cpuSettingsButton;
		private Button pendingActionButton;
		private Button hybridOcButton;
		private Button pbo2Button;
		private Button rxTunerButton;
		private ComboBox GpuComboBox;
		private ComboBox ProfileComboBox;
		private CheckBox ProfileCheckBox;
		private DataGridView coreGrid;
		private DataGridView profileGrid;
		private TextBox logBox;
		private CheckBox autoApplyCheckBox;
		private CheckBox loggingCheckBox;
		private CheckBox clearStandbyCacheCheckBox;
		private CheckBox StartupApplyCheckBox;
		private CheckBox extraOptionCheck;
		private CheckBox extraModeCheck;
		private GroupBox extraSettingBox;
		private NumericUpDown extraSettingA;
		private NumericUpDown extraSettingB;
		private NumericUpDown extraSettingC;
		private NumericUpDown extraSettingD;
		private ComboBox gameOffsetDropdown;
		private Chart freqChart;
		private Chart pptChart;
		private Chart scoreChart;
		private Chart tempChart;
		private Chart vidChart;
		private BunifuFormDock FormDock;
		// [fields]
	}
}
