using System;
using System.Data;
using System.IO;
using System.Windows.Forms;

namespace QuEncProvider
{
	/// <summary>
	/// The runtime config: Name/Value rows of QuEncProvider.Settings.xml in the provider's folder,
	/// and the dialog that lets admins edit them.
	/// </summary>
	public class Settings : Form
	{
		private static string mi_Folder = Path.GetDirectoryName(typeof(Settings).Assembly.Location);
		private static string mi_File = Path.Combine(mi_Folder, "QuEncProvider.Settings.xml");
		private static DataSet mi_Data = ReadFile();
		private DataSet mi_Edit = ReadFile();

		/// <summary>
		/// The dialog shows the stored rows; OK saves the edits to the settings file and makes them
		/// the values in use, Cancel drops them.
		/// </summary>
		public Settings()
		{
			Text = "QuEncProvider";
			DataGridView grid = new DataGridView();
			grid.Dock = DockStyle.Fill;
			grid.DataSource = mi_Edit.Tables[0];
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.Dock = DockStyle.Bottom;
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.Dock = DockStyle.Bottom;
			Controls.Add(grid);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (DialogResult == DialogResult.OK)
			{
				mi_Edit.WriteXml(mi_File);
				mi_Data = mi_Edit;
			}
			base.OnFormClosed(e);
		}

		#region Values

		private static DataSet ReadFile()
		{
			DataSet data = new DataSet();
			data.ReadXml(mi_File);
			data.Tables[0].PrimaryKey = new DataColumn[] { data.Tables[0].Columns["Name"] };
			return data;
		}

		/// <summary>
		/// Sets a value for this run; the settings file is not written.
		/// </summary>
		public static void SetValueRow(string name, string value)
		{
			mi_Data.Tables[0].Rows.Find(name)["Value"] = value;
		}

		private static string GetValue(string name)
		{
			return mi_Data.Tables[0].Rows.Find(name)["Value"].ToString();
		}

		/// <summary>
		/// A value starting with ~\ names a file in the provider's own folder.
		/// </summary>
		private static string GetPath(string name)
		{
			string value = GetValue(name);
			return value.StartsWith(@"~\") ? Path.Combine(mi_Folder, value.Substring(2)) : value;
		}

		public static string AVSTemplateFile { get { return GetPath("AVSTemplateFile"); } }
		public static string QuEncExe { get { return GetPath("QuEncExe"); } }
		public static bool TwoPassEncoding { get { return Boolean.Parse(GetValue("TwoPassEncoding")); } }
		public static bool HighQuality { get { return Boolean.Parse(GetValue("HighQuality")); } }
		public static bool UseVBR { get { return Boolean.Parse(GetValue("UseVBR")); } }
		public static bool SeceneDetection { get { return Boolean.Parse(GetValue("SeceneDetection")); } }
		public static bool UseTrellisQuant { get { return Boolean.Parse(GetValue("UseTrellisQuant")); } }
		public static bool ExtremeSettings { get { return Boolean.Parse(GetValue("ExtremeSettings")); } }
		public static bool SilentMode { get { return Boolean.Parse(GetValue("SilentMode")); } }
		public static int GOPSize { get { return Int32.Parse(GetValue("GOPSize")); } }
		public static int MaxBFrames { get { return Int32.Parse(GetValue("MaxBFrames")); } }

		#endregion Values
	}
}
