/*
 * Shows an upgrade prompt that lists selectable plugin upgrades with a running total, then either
 * orders them for a logged-in account or opens a checkout page in the browser. The constructor
 * binds the configured upgrades to the list box and stores the URLs and benefit lines. Each time
 * the form becomes visible it shows three random benefits and selects every option, unless
 * AskForPluginUpgrade opened it with its own message and tag. Closing only hides the form, so the
 * same instance is shown again. Account orders run on a worker thread and report back through
 * UpgradeResult.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Collections.Generic;

using IURLDLPlugins;
using static UrlDL.JSon;

namespace UrlDL
{
	class NagScreen : Form
	{
		private readonly string[] benefits;
		private BindingSource bs;
		private List<PluginUpgrade> upgrades;
		private string nonAccountUpgradeUrl;
		private string accountUpgradeUrl;
		private string backupAccountUrl;
		/// <summary>
		/// True only while AskForPluginUpgrade has the form open, so that VisibleChanged keeps the
		/// caller's message and selection.
		/// </summary>
		private bool showCameFromRequest;

		private IContainer components;
		private Button donateButton;
		private Button notNowButton;
		private Label featureText;
		private Label selectUpgradeLabel;
		private TextBox benefitsText;
		private ListBox upgradeOption;
		private Label totalLabel;
		private Label priceLabel;

		public NagScreen(AppConfig conf)
		{
			// Must run first, because SetupDataDrivenUpgrades writes to upgradeOption and
			// selectUpgradeLabel.
			InitializeComponent();

			// env variable set to 0 in ctor as we ignore it once
			Environment.SetEnvironmentVariable("UIArgs",  "0");
			
			bs               = null;
			showCameFromRequest = false;
			upgrades            = conf.RawConfig.upgrades;
			// The list box indices match positions in upgrades, which
			// MakeSelectedOptionsURLParameters, TurnOnOption and the price total rely on.
			SetupDataDrivenUpgrades(upgrades);
			nonAccountUpgradeUrl= conf.UpgradeUrl;
			accountUpgradeUrl   = conf.TokenUpgradeUrl;
			backupAccountUrl    = conf.AccountUrl;
			benefits            = conf.Benefits;
		}

		void SetupDataDrivenUpgrades(List<PluginUpgrade> opts)
		{
			bs = new BindingSource();
			bs.DataSource      = opts;
			upgradeOption.DataSource = bs;
			selectUpgradeLabel.Text      = "Select upgrade options. Click to select/deselect:";
		}

		/// <summary>
		/// Fills benefitsText with three distinct benefits by a partial shuffle: each pick swaps
		/// the chosen index to the end of the shrinking range so it cannot be drawn again. Expects
		/// at least three benefits. Returns the integer parsed from UIArgs.
		/// </summary>
		private int Pick3Statements(ref int args)
		{
			Random      rnd = new Random();
			string      uiargs    = Environment.GetEnvironmentVariable("UIArgs");
			int         numBenef  = benefits.Length;
			int[]       statArray = new int[numBenef];
			int         remaining = numBenef;
			int         newargs   = Convert.ToInt32(uiargs);
			int[]       randomlyN;

			for (int i = 0; i<numBenef; i++)
			{
				statArray[i] = i;
			}

			args = newargs;
			randomlyN = new int[Math.Max(3, ++args)];
			for (int i = 0; i<3; i++)
			{
				int whichOne = rnd.Next(0, remaining);
				randomlyN[i] = statArray[whichOne];
				remaining--;

				int tmp = statArray[whichOne];
				args = newargs*rnd.Next();
				statArray[whichOne] = statArray[remaining];
				statArray[remaining] = tmp;

			}

			string[] benefitLines = new string[]{ benefits[randomlyN[0]], benefits[randomlyN[1]], benefits[randomlyN[2]] };

			benefitsText.Lines = benefitLines;
			return newargs;
		}

		private string MakeSelectedOptionsURLParameters()
		{
			// For selected options "a" and "b" this yields "?a=on&b=on&from=l"; with nothing
			// selected it yields just "?".
			StringBuilder sb = new StringBuilder("?");
			bool hadOption = false;

			foreach (int index in upgradeOption.SelectedIndices)
			{
				if (!((index < 0) || (index >= upgrades.Count)))
				{
					sb.AppendFormat("{0}{1}=on", hadOption?"&": String.Empty, upgrades[index].option);
					hadOption = true;
				}
			}

			if (hadOption)
			{
				sb.Append("&from=l");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Every result, including one not matched below, re-enables the button and hides the form.
		/// </summary>
		private void DoUpgradeResult(Server.TryUpgradeParams tup, Server.TryUpgradeReturn retVal)
		{
			switch(retVal)
			{
			case Server.TryUpgradeReturn.UpgradeFail:
				// nudge user
				Common.LaunchUrl(backupAccountUrl + tup.urlOptions);
				MessageBox.Show(this,
					"Automatic ordering failed. Your saved payment method may have expired. Please try ordering via the subscription portal",
					"LetMeAtIt Upgrades",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			break;

			case Server.TryUpgradeReturn.UpgradeSuccess:
				MessageBox.Show(this,
					"Payment successful. The new upgrades may take a few minutes to be available. Please restart LetMeAtIt to access them.",
					"LetMeAtIt Upgrades",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
			break;

			case Server.TryUpgradeReturn.UpgradeUrl:
				MessageBox.Show(this,
					"Order successful. The payment confirmation or checkout page has opened in your browser, please follow the instructions to complete your order.",
					"LetMeAtIt Upgrades",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
			break;
			}

			donateButton.Enabled = true;
			this.Hide();
		}

		private void UpgradeResult(Server.TryUpgradeParams tup, Server.TryUpgradeReturn retVal)
		{
			// Invoke runs DoUpgradeResult on the form's UI thread, since the result may arrive
			// from the worker thread started in DoAccountUpgrade.
			this.Invoke(new Action<Server.TryUpgradeParams, Server.TryUpgradeReturn>(DoUpgradeResult), new object[]{tup, retVal});
		}

		private void DoAccountUpgrade(string urlParams, AuthTokens tokens)
		{
			// Disabled until DoUpgradeResult runs, so a second order cannot start while one is
			// pending.
			donateButton.Enabled    = false;
			benefitsText.Text       = "Ordering. Please wait...";

			// on thread...
			var thd = new System.Threading.Thread(Server.TryUpgrade);
			var param = new Server.TryUpgradeParams(accountUpgradeUrl, urlParams, tokens, UpgradeResult);
			thd.Start(param);
		}

		//
		// UI STUFF
		//
		private void donateButton_Click(object sender, EventArgs e)
		{
			// With login tokens the order is placed on the account; otherwise the browser opens
			// the non-account URL and the form hides at once.
			string urlParams = MakeSelectedOptionsURLParameters();
			AuthTokens tokens = LMAILogin.GetTokens();

			if (tokens != null)
			{
				DoAccountUpgrade(urlParams, tokens);
			}
			else
			{
				Common.LaunchUrl(nonAccountUpgradeUrl + urlParams);
				this.Hide();
			}
		}

		private void notNowButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		//
		// UI change
		//
		private void TurnOnOption(string whichTag)
		{
			// A null or empty tag selects every option. Otherwise an option is selected only if
			// its option string occurs in the tag, ignoring case; for example, tag "PdfZip"
			// selects options "pdf" and "zip".
			bool hasTag = String.IsNullOrEmpty(whichTag) == false;
			
			for (int i = 0; i<upgrades.Count; i++)
			{
				if (hasTag && (whichTag.IndexOf(upgrades[i].option, StringComparison.OrdinalIgnoreCase) == -1))
				{
					upgradeOption.SelectedIndices.Remove(i);
				}
				else
				{
					upgradeOption.SelectedIndices.Add(i);
				}
			}

			// If no option matched, every option is selected, so the list never starts empty.
			if (upgradeOption.SelectedIndices.Count == 0)
			{
				for (int i = 0; i<upgrades.Count; i++)
				{
					upgradeOption.SelectedIndices.Add(i);
				}
			}
		}

		private void NagScreen_VisibleChanged(object sender, EventArgs e)
		{
			if (Visible)
			{
				int args = 68;
				if (!showCameFromRequest)
				{
					// come from auto menu
					args = Pick3Statements(ref args);
					TurnOnOption(null);
				}

				donateButton.Focus();

				// Starts at 68 and keeps that value when opened by request, so UIArgs becomes
				// "69". Otherwise UIArgs "0" becomes "1", then "2" on the next showing.
				Environment.SetEnvironmentVariable("UIArgs",  (++args).ToString());
			}
		}

		private void NagScreen_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Each close request, including the one from notNowButton_Click, is cancelled and the
			// form is hidden, so the instance stays usable.
			e.Cancel = true;
			Hide();
		}

		private void upgradeOption_SelectedIndexChanged(object sender, EventArgs e)
		{
			float totalPrice = 0;

			// update total price
			foreach (int index in upgradeOption.SelectedIndices)
			{
				totalPrice += upgrades[index].price;
			}

			// For example, prices 4.99 and 7.01 show "£12.00".
			priceLabel.Text = String.Format("£{0:f2}", totalPrice);

			donateButton.Enabled = (upgradeOption.SelectedIndices.Count > 0) || (upgradeOption.SelectedIndex != -1);
		}

		internal void AskForPluginUpgrade(string message, string tag, IWin32Window owner)
		{
			featureText.Visible = false;
			showCameFromRequest = true;
			benefitsText.Text = message;
			TurnOnOption(tag);

			// Blocks until the form hides. The flag set above stops VisibleChanged from replacing
			// the message and selection.
			ShowDialog(owner);

			showCameFromRequest  = false;
			featureText.Visible = true;
		}

		//
		// DESIGNER
		//
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			donateButton       = new Button();
			notNowButton       = new Button();
			featureText        = new Label();
			selectUpgradeLabel = new Label();
			benefitsText       = new TextBox();
			upgradeOption      = new ListBox();
			totalLabel         = new Label();
			priceLabel         = new Label();
			SuspendLayout();

			// donateButton
			donateButton.Anchor   = AnchorStyles.Bottom | AnchorStyles.Right;
			donateButton.Font     = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			donateButton.Location = new Point(405, 164);
			donateButton.Name     = "donateButton";
			donateButton.Size     = new Size(118, 70);
			donateButton.TabIndex = 0;
			donateButton.Text     = "&Upgrade";
			donateButton.UseVisualStyleBackColor = true;
			donateButton.Click   += new EventHandler(donateButton_Click);

			// notNowButton
			notNowButton.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
			notNowButton.Location = new Point(419, 9);
			notNowButton.Name     = "notNowButton";
			notNowButton.Size     = new Size(104, 23);
			notNowButton.TabIndex = 1;
			notNowButton.Text     = "&Not now";
			notNowButton.UseVisualStyleBackColor = true;
			notNowButton.Click   += new EventHandler(notNowButton_Click);

			// featureText
			featureText.AutoSize = true;
			featureText.Font     = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			featureText.Location = new Point(7, 12);
			featureText.Name     = "featureText";
			featureText.Size     = new Size(131, 20);
			featureText.TabIndex = 3;
			featureText.Text     = "Features include:";

			// selectUpgradeLabel
			selectUpgradeLabel.Anchor   = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			selectUpgradeLabel.AutoSize = true;
			selectUpgradeLabel.Font     = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			selectUpgradeLabel.Location = new Point(7, 138);
			selectUpgradeLabel.Name     = "selectUpgradeLabel";
			selectUpgradeLabel.Size     = new Size(283, 20);
			selectUpgradeLabel.TabIndex = 6;
			selectUpgradeLabel.Text     = "Select upgrade options (click to toggle)";

			// benefitsText
			benefitsText.Anchor      = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			benefitsText.BorderStyle = BorderStyle.None;
			benefitsText.Font        = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			benefitsText.Location    = new Point(28, 38);
			benefitsText.Multiline   = true;
			benefitsText.Name        = "benefitsText";
			benefitsText.ReadOnly    = true;
			benefitsText.Size        = new Size(495, 95);
			benefitsText.TabIndex    = 7;

			// upgradeOption
			upgradeOption.Anchor            = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			upgradeOption.Font              = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			upgradeOption.FormattingEnabled = true;
			upgradeOption.ItemHeight        = 20;
			upgradeOption.Location          = new Point(11, 164);
			upgradeOption.Name              = "upgradeOption";
			upgradeOption.SelectionMode     = SelectionMode.MultiSimple;
			upgradeOption.Size              = new Size(388, 104);
			upgradeOption.TabIndex          = 11;
			upgradeOption.SelectedIndexChanged += new EventHandler(upgradeOption_SelectedIndexChanged);

			// totalLabel
			totalLabel.Anchor   = AnchorStyles.Bottom | AnchorStyles.Right;
			totalLabel.AutoSize = true;
			totalLabel.Font     = new Font("Microsoft Sans Serif", 12F);
			totalLabel.Location = new Point(410, 248);
			totalLabel.Name     = "totalLabel";
			totalLabel.Size     = new Size(44, 20);
			totalLabel.TabIndex = 12;
			totalLabel.Text     = "Total";

			// priceLabel
			priceLabel.Anchor   = AnchorStyles.Bottom | AnchorStyles.Right;
			priceLabel.AutoSize = true;
			priceLabel.Font     = new Font("Microsoft Sans Serif", 12F);
			priceLabel.Location = new Point(460, 248);
			priceLabel.Name     = "priceLabel";
			priceLabel.Size     = new Size(58, 20);
			priceLabel.TabIndex = 13;
			priceLabel.Text     = "£12.00";

			// NagScreen
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode       = AutoScaleMode.Font;
			AutoSize            = true;
			ClientSize          = new Size(530, 282);
			Controls.Add(upgradeOption);
			Controls.Add(priceLabel);
			Controls.Add(totalLabel);
			Controls.Add(benefitsText);
			Controls.Add(selectUpgradeLabel);
			Controls.Add(featureText);
			Controls.Add(notNowButton);
			Controls.Add(donateButton);
			MaximizeBox   = false;
			MinimizeBox   = false;
			Name          = "NagScreen";
			ShowIcon      = false;
			StartPosition = FormStartPosition.CenterParent;
			Text          = "Upgrade";
			TopMost       = true;
			FormClosing    += new FormClosingEventHandler(NagScreen_FormClosing);
			VisibleChanged += new EventHandler(NagScreen_VisibleChanged);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
