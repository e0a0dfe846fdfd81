/*
 * Runs jobs read from job.xml through Connector the way the host does, with each job's source and
 * result files moved into a fresh temp folder. The encoder writes the options it got and then the
 * script's text into the result file, so the assertions read that file to check the command line
 * and the script. WhenShown lets a test answer a dialog that Encode or Config opens while the call
 * is still running.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QuEncProvider.Tests
{
	/// <summary>
	/// Runs the example's job through Connector as the host does, with the QuEnc stand-in, which
	/// writes the options it got and the script to the result file. Settings is static: a test that
	/// changes a value puts it back.
	/// </summary>
	public class ConnectorTests
	{
		private Connector mi_Connector = new Connector();
		private Form mi_Owner = new Form();
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder, connector
		/// and owner window.
		/// </summary>
		private string mi_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		// the MPEG-2 default intra matrix in zigzag order, as a job row holds it, and row after row
		private static byte[] mi_IntraZigzag = {
			8, 16, 16, 19, 16, 19, 22, 22, 22, 22, 22, 22, 26, 24, 26, 27, 27, 27, 26, 26, 26, 26, 27, 27, 27, 29, 29, 29, 34, 34, 34, 29,
			29, 29, 27, 27, 29, 29, 32, 32, 34, 34, 37, 38, 37, 35, 35, 34, 35, 38, 38, 40, 40, 40, 48, 48, 46, 46, 56, 56, 58, 69, 69, 83 };
		private static byte[] mi_IntraRows = {
			8, 16, 19, 22, 26, 27, 29, 34, 16, 16, 22, 24, 27, 29, 34, 37, 19, 22, 26, 27, 29, 34, 34, 38, 22, 22, 26, 27, 29, 34, 37, 40,
			22, 26, 27, 29, 32, 35, 40, 48, 26, 27, 29, 32, 35, 40, 48, 58, 26, 27, 29, 34, 38, 46, 56, 69, 27, 29, 35, 38, 46, 56, 69, 83 };

		public ConnectorTests()
		{
			Directory.CreateDirectory(mi_Folder);
			mi_Connector.SetOwnerWindow(mi_Owner);
		}

		private DataSet Job(Action<DataRow> change)
		{
			DataSet job = new DataSet();
			// Every call reads job.xml again, so a change made to one job's row never carries over
			// into the next job.
			job.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "job.xml"));
			DataRow row = job.Tables[0].Rows[0];
			row["AVIFile"] = Path.Combine(mi_Folder, "movie.avi");
			row["ResultMPGFile"] = Path.Combine(mi_Folder, "movie.mpg");
			change(row);
			return job;
		}

		private string Encode(Action<DataRow> change)
		{
			// A result other than 0 fails the test here, before the result file is read.
			Assert.Equal(0, mi_Connector.Encode(Job(change)));
			return File.ReadAllText(Path.Combine(mi_Folder, "movie.mpg"));
		}

		/// <summary>
		/// Runs run; the first window that opens meanwhile, other than the owner, is handed to answer.
		/// </summary>
		private Form WhenShown(Action<Form> answer, Action run)
		{
			Form shown = null;
			// This is a Windows Forms timer, so its ticks come through the message loop. While run
			// blocks the thread, a tick can only fire if run shows a modal window with its own
			// loop.
			using (Timer timer = new Timer())
			{
				timer.Interval = 200;
				timer.Tick += delegate
				{
					// Hidden forms and the owner are skipped, so only a window that run put on
					// screen is picked.
					shown = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != mi_Owner && form.Visible);
					if (shown != null)
					{
						// The timer is stopped before answer runs, so closing the window can't
						// start a second tick on another window.
						timer.Stop();
						answer(shown);
					}
				};
				timer.Start();
				run();
			}
			return shown;
		}

		[Fact]
		public void EncodeWritesTheScriptAndRunsTheEncoder()
		{
			string output = Encode(row => { });
			string avs = Path.Combine(mi_Folder, "movie.avs");
			// The first line of the output is the options joined by spaces, and the script's text
			// follows it.
			Assert.Equal("-i " + avs + " -o " + Path.Combine(mi_Folder, "movie.mpg") + " -b 6000 -maxbitrate 6000 -dc 9 -1 "
				+ "-mpeg2mux (seperate) -hq -vbr -scene -trell -nocgop -interlaced -noextreme -gopsize 15 -maxbframes 2 "
				+ "-nocmatrix -aspectratio 16:9 -auto -close" + Environment.NewLine + File.ReadAllText(avs), output);
			Assert.Contains("AVISource(\"" + Path.Combine(mi_Folder, "movie.avi") + "\")", output);
			Assert.Contains("ConvertToYV12(interlaced=true)", output);
		}

		[Fact]
		public void CustomMatricesGoToTheXcmFileRowAfterRow()
		{
			string xcm = Path.Combine(mi_Folder, "movie.avi.xcm");
			// The spaces around the path make the assertion match the whole -cmatrix argument.
			Assert.Contains(" -cmatrix " + xcm + " ", Encode(row => row["intra_quantizer_matrix"] = mi_IntraZigzag));
			// Only the intra matrix is set here; the file's second 64 bytes are all 16.
			Assert.Equal(mi_IntraRows.Concat(Enumerable.Repeat((byte)16, 64)), File.ReadAllBytes(xcm));
			Encode(row => row["non_intra_quantizer_matrix"] = mi_IntraZigzag);
			Assert.Equal(mi_IntraRows.Concat(mi_IntraRows), File.ReadAllBytes(xcm));
		}

		[Theory]
		[InlineData(1440, "# 1080 lines, 1440 wide")]
		[InlineData(1920, "# 1080 lines, full width")]
		public void HdSourcesPickTheirTemplateAndAlwaysHq(int width, string script)
		{
			// HighQuality is turned off so the -hq asserted below must come from the 1080-line
			// size itself.
			Settings.SetValueRow("HighQuality", "False");
			try
			{
				string output = Encode(row => { row["Width"] = width; row["Height"] = 1080; });
				Assert.Contains(script, output);
				Assert.Contains(" -hq ", output);
				// A job without the HD size must not get either 1080 template.
				Assert.DoesNotContain("# 1080 lines", Encode(row => { }));
			}
			finally
			{
				Settings.SetValueRow("HighQuality", "True");
			}
		}

		[Theory]
		[InlineData(720, 576, 3, "16:9")]
		[InlineData(352, 288, 8, "4:3")]
		[InlineData(720, 480, 3, "1:1")]
		public void Mpeg1WorksTheAspectRatioOutOfThePelRatio(int width, int height, int code, string aspect)
		{
			// The same code 3 gives 16:9 at 720x576 but 1:1 at 720x480, so the expected ratio
			// depends on the frame size as well as the code.
			string output = Encode(row => { row["IsMpeg2"] = false; row["Width"] = width; row["Height"] = height; row["AspectRatio"] = code; });
			Assert.Contains(" -mpeg1mux (seperate) ", output);
			Assert.Contains(" -aspectratio " + aspect + " ", output);
		}

		[Fact]
		public void SilentForUnattendedJobsOrAMinimizedOwner()
		{
			Assert.Contains(" -silent ", Encode(row => row["Unattended"] = true));
			// The minimized state lasts only for this test's instance.
			mi_Owner.WindowState = FormWindowState.Minimized;
			Assert.Contains(" -silent ", Encode(row => { }));
		}

		[Fact]
		public void AFailedJobShowsItsMessageOverTheOwnerOnlyWhenAttended()
		{
			// A 63-byte matrix is one byte short of 64, so the encode fails and returns -1.
			byte[] tooShort = new byte[63];
			Form shown = WhenShown(form => form.Close(), () =>
				Assert.Equal(-1, mi_Connector.Encode(Job(row => { row["Unattended"] = true; row["intra_quantizer_matrix"] = tooShort; }))));
			// When the job is unattended, no window may open, and shown stays null.
			Assert.Null(shown);
			shown = WhenShown(form => form.Close(), () =>
				Assert.Equal(-1, mi_Connector.Encode(Job(row => row["intra_quantizer_matrix"] = tooShort))));
			Assert.Equal("QuEncProvider", shown.Text);
			Assert.Same(mi_Owner, shown.Owner);
		}

		[Fact]
		public void AbortActionEndsARunningEncode()
		{
			// This abort happens before any encode is running.
			mi_Connector.AbortAction();
			// the stand-in waits on opening a FIFO as its result file until it is killed
			Process.Start("mkfifo", Path.Combine(mi_Folder, "movie.mpg")).WaitForExit();
			Task<int> encode = Task.Run(() => mi_Connector.Encode(Job(row => { })));
			// Waits up to 30 seconds in one-second steps, calling abort again each time the encode
			// is still running.
			for (int i = 0; i < 30 && !encode.Wait(1000); i++)
			{
				Assert.Equal(0, mi_Connector.GetProgress());
				mi_Connector.AbortAction();
			}
			Assert.True(encode.IsCompleted);
			Assert.Equal(0, encode.Result);
		}

		[Fact]
		public void ConfigSavesTheEditsOnOkAndDropsThemOnCancel()
		{
			string file = Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), "QuEncProvider.Settings.xml");
			byte[] stored = File.ReadAllBytes(file);
			// This assumes the GOPSize row is row 9 of the stored file and that its Value is in
			// column 1.
			Action<Form> setGopSize = form => ((DataGridView)form.Controls[0]).Rows[9].Cells[1].Value = "30";
			try
			{
				Form shown = WhenShown(form => { setGopSize(form); form.CancelButton.PerformClick(); }, mi_Connector.Config);
				Assert.Same(mi_Owner, shown.Owner);
				// Cancel must leave the file's bytes and the value in use unchanged.
				Assert.Equal(stored, File.ReadAllBytes(file));
				Assert.Contains(" -gopsize 15 ", Encode(row => { }));
				WhenShown(form => { setGopSize(form); form.AcceptButton.PerformClick(); }, mi_Connector.Config);
				Assert.Contains("<Value>30</Value>", File.ReadAllText(file));
				Assert.Contains(" -gopsize 30 ", Encode(row => { }));
			}
			finally
			{
				// Settings keeps its values in static data, so both the file and the value in use
				// are put back.
				File.WriteAllBytes(file, stored);
				Settings.SetValueRow("GOPSize", "15");
			}
		}
	}
}
