/*
 * Drives an external QuEnc encoder from the first row of the DataSet's first table. Encode writes
 * an AviSynth script through AviSynthWriter, may write a quantizer matrix file beside the source,
 * builds a command line from the row and from Settings, then starts the encoder and blocks until
 * it exits. The running process is kept in a field so that AbortAction, called from another
 * thread, can kill it. SetOwnerWindow should be called before Encode or Config, because that form
 * owns the error box and the settings dialog, and a minimized owner makes the encoder run silent.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace QuEncProvider
{
	public class Connector
	{
		/// <summary>
		/// Owner for MessageBox and the settings dialog; Encode also reads its WindowState to
		/// choose -silent. It may be null.
		/// </summary>
		private System.Windows.Forms.Form mi_OwnerForm;
		/// <summary>
		/// Set only while Encode waits for the encoder, and null otherwise, so AbortAction has
		/// nothing to kill outside an encode.
		/// </summary>
		private System.Diagnostics.Process mi_Process;

		public Connector()
		{
		}

		public void AbortAction()
		{
			// Encode may clear and dispose the field as the encoder exits, so it is read once, and
			// an encoder that has already exited is left alone.
			Process process = mi_Process;
			if (process != null)
			{
				try
				{
					process.Kill();
				}
				catch (InvalidOperationException)
				{
				}
			}
		}

		public int GetProgress()
		{
			// Progress is not tracked; the value is a constant zero.
			return 0;
		}

		public void SetOwnerWindow(Form i_Owner)
		{
			mi_OwnerForm = i_Owner;
		}

		#region Special Routines

		/// <summary>
		/// Indexed by the row's AspectRatio code for MPEG-1 sources only. There are 16 entries, so
		/// a code above 15 throws and Encode returns -1.
		/// </summary>
		private static decimal[] Mpeg1RatioData = new decimal[16] {
            1.0M, 1.0000M, 0.6735M, 0.7031M, 0.7615M,
            0.8055M, 0.8437M, 0.8935M, 0.9157M, 0.9815M,
            1.0255M, 1.0695M, 1.0950M, 1.1575M, 1.2051M,
            1M
        };
		/// <summary>
		/// Written to the .xcm file as it stands, with no zigzag reordering, when the row has no
		/// intra matrix.
		/// </summary>
		private static byte[] stdIntraMatrix = new byte[64] {
             8, 16, 19, 22, 26, 27, 29, 34,
             16, 16, 22, 24, 27, 29, 34, 37,
             19, 22, 26, 27, 29, 34, 34, 38,
             22, 22, 26, 27, 29, 34, 37, 40,
             22, 26, 27, 29, 32, 35, 40, 48,
             26, 27, 29, 32, 35, 40, 48, 58,
             26, 27, 29, 34, 38, 46, 56, 69,
             27, 29, 35, 38, 46, 56, 69, 83
        };
		/// <summary>
		/// Written as it stands when the row has no non-intra matrix.
		/// </summary>
		private static byte[] stdNonIntraMatrix = new byte[64]{
            16, 16, 16, 16, 16, 16, 16, 16,
            16, 16, 16, 16, 16, 16, 16, 16,
            16, 16, 16, 16, 16, 16, 16, 16,
            16, 16, 16, 16, 16, 16, 16, 16,
            16, 16, 16, 16, 16, 16, 16, 16,
            16, 16, 16, 16, 16, 16, 16, 16,
            16, 16, 16, 16, 16, 16, 16, 16,
            16, 16, 16, 16, 16, 16, 16, 16
        };

		/// <summary>
		/// Maps an 8x8 matrix position to its index in a zigzag-ordered 64-byte array. Encode reads
		/// it as [y, x] inside a y-outer loop, so the file gets the matrix row after row.
		/// </summary>
		private static byte[,] zickZackMatrix = new byte[,]
        {
            { 0, 1, 5, 6, 14, 15, 27, 28},
            { 2, 4, 7, 13, 16, 26, 29, 42},
            { 3, 8, 12, 17, 25, 30, 41, 43},
            { 9, 11, 18, 24, 31, 40, 44, 53},
            {10, 19, 23, 32, 39, 45, 52, 54},
            {20, 22, 33, 38, 46, 51, 55, 60},
            {21, 34, 37, 47, 50, 56, 59, 61},
            {35, 36, 48, 49, 57, 58, 62, 63},
        };

		#endregion Special Routines

		#region Encode

		/// <summary>
		/// Returns 0 once the encoder exits, or -1 if any step throws. Height, Width and
		/// AspectRatio must be Int16 columns, BitRate Int64, and IsMpeg2, IsProgressive and
		/// Unattended Boolean, or the unboxing casts throw.
		/// </summary>
		public int Encode(DataSet data)
		{
			DataRow dr = null;
			try
			{
				dr = data.Tables[0].Rows[0];
				StringBuilder options = new StringBuilder();
                // The HD templates are set here, before WriteScript reads AVSTemplateFile, so the
                // script below already uses them. The template stored in Settings is put back
                // after it, so the next source below 1080 lines keeps it.
                string template = Settings.AVSTemplateFile;
                // Sources 1080 lines or taller get an HD template: the HD one at width 1440, and
                // the HDFULL one at any other width.
                if ((Int16)dr["Height"] >= 1080)
                {
                    if ((Int16)dr["Width"] == 1440)
                    {
                        Settings.SetValueRow("AVSTemplateFile", @"~\QuEncProvider.AVSTemplateHD.xslt");
                    }
                    else
                    {
                        Settings.SetValueRow("AVSTemplateFile", @"~\QuEncProvider.AVSTemplateHDFULL.xslt");
                    }
                }
				try
				{
					// WriteScript saves the script next to AVIFile with an .avs extension and
					// returns that path, which is quoted here for the encoder.
					options.AppendFormat("-i \"{0}\" ", new AviSynthWriter().WriteScript(data));
				}
				finally
				{
					// Runs even if WriteScript throws, so a failed HD encode does not leave an HD
					// template in Settings.
					Settings.SetValueRow("AVSTemplateFile", template);
				}
				options.AppendFormat("-o \"{0}\" ", dr["ResultMPGFile"]);

				// Integer division drops the remainder, so 6000000 becomes 6000, and 6000999 also
				// becomes 6000. -maxbitrate below receives the same value.
				options.AppendFormat("-b {0} ", (Int64)dr["BitRate"] / 1000L);
				options.AppendFormat("-maxbitrate {0} ", (Int64)dr["BitRate"] / 1000L);
                options.AppendFormat("-dc {0} ", dr["intra_dc_precision"]);

				// NoOfPasses
				if (Settings.TwoPassEncoding)
					options.Append("-2 ");
				else
					options.Append("-1 ");

				// MpegType
				if ((Boolean)dr["IsMpeg2"])
					options.Append("-mpeg2mux (seperate) ");
				else
					options.Append("-mpeg1mux (seperate) ");

                // HD sources force -hq even when HighQuality is off.
                if (Settings.HighQuality || (Int16)dr["Height"] >= 1080)
                    options.Append("-hq ");
                else
                    options.Append("-nohq ");
				if (Settings.UseVBR)
					options.Append("-vbr ");
				else
					options.Append("-novbr ");
				if (Settings.SeceneDetection)
					options.Append("-scene ");
				else
					options.Append("-noscene ");
				if (Settings.UseTrellisQuant)
					options.Append("-trell ");
				else
					options.Append("-notrell ");
				
				options.Append("-nocgop ");
				if ((Boolean)dr["IsProgressive"])
					options.Append("-nointerlaced ");
				else
					options.Append("-interlaced ");
				if (Settings.ExtremeSettings)
					options.Append("-extreme -tff -scene ");
				else
					options.Append("-noextreme ");
				
				options.AppendFormat("-gopsize {0} ", Settings.GOPSize);
				options.AppendFormat("-maxbframes {0} ", Settings.MaxBFrames);

                // If either matrix is present, a file named after AVIFile plus .xcm is written.
                // The missing matrix is filled from the standard table, so the file always holds
                // 64 intra bytes followed by 64 non-intra bytes.
                if (!dr.IsNull("intra_quantizer_matrix") || !dr.IsNull("non_intra_quantizer_matrix"))
                {
                    using (FileStream quMatrix = File.OpenWrite(dr["AVIFile"].ToString() + ".xcm"))
                    {
                        if (!dr.IsNull("intra_quantizer_matrix"))
                        {
                            for (Int32 y = 0; y < 8; y++)
                            {
                                for (Int32 x = 0; x < 8; x++)
                                {
                                    // The stored array must hold at least 64 bytes, since the
                                    // map's indices reach 63. A shorter array throws and Encode
                                    // returns -1.
                                    quMatrix.WriteByte(((Byte[])dr["intra_quantizer_matrix"])[zickZackMatrix[y, x]]);
                                }
                            }
                        }
                        else
                        {
                            quMatrix.Write(stdIntraMatrix, 0, 64);
                        }
                        if (!dr.IsNull("non_intra_quantizer_matrix"))
                        {
                            for (Int32 y = 0; y < 8; y++)
                            {
                                for (Int32 x = 0; x < 8; x++)
                                {
                                    quMatrix.WriteByte(((Byte[])dr["non_intra_quantizer_matrix"])[zickZackMatrix[y, x]]);
                                }
                            }
                        }
                        else
                        {
                            quMatrix.Write(stdNonIntraMatrix, 0, 64);
                        }
                    }
                    options.AppendFormat("-cmatrix \"{0}\" ", dr["AVIFile"].ToString() + ".xcm");
                }
                else
                {
                    options.Append("-nocmatrix ");
                }

                options.Append("-aspectratio ");
                Int16 pic_aspect_ratio = (Int16)dr["AspectRatio"];
                // MPEG-2 rows pass their AspectRatio code straight to the switch. MPEG-1 rows
                // start at 1, and a code above 1 is turned into a ratio, which is matched to a
                // code by range.
                if (!((Boolean)dr["IsMpeg2"]))
                {
                    pic_aspect_ratio = 1;
                    if ((Int16)dr["AspectRatio"] > 1)
                    {
                        // Example: a 720x576 source with code 3 gives 576 * 0.7031 / 720 = 0.5625,
                        // which is 16:9.
                        decimal pic_aspect_ratio2 = (Int16)dr["Height"] * Mpeg1RatioData[(Int16) dr["AspectRatio"]] / (Int16) dr["Width"];
                        // Example: a 720x480 source with code 2 gives 480 * 0.6735 / 720 = 0.449.
                        // That falls in the last range, so it becomes code 4.
                        if (0.745M < pic_aspect_ratio2 && pic_aspect_ratio2 < 0.755M)
                        {
                            pic_aspect_ratio = 2;
                        }
                        if (0.5575M < pic_aspect_ratio2 && pic_aspect_ratio2 < 0.5675M)
                        {
                            pic_aspect_ratio = 3;
                        }
                        if (0.4475M < pic_aspect_ratio2 && pic_aspect_ratio2 < 0.4575M)
                        {
                            pic_aspect_ratio = 4;
                        }
                    }
                }
                // Codes 2, 3 and 4 have their own strings; any other code, including an MPEG-2
                // code of 1 or above 4, gives 1:1. In the condition below, && binds tighter than
                // ||, so the minimized check applies only when an owner form is set.
                switch (pic_aspect_ratio)
                {
                    case 2:
                        options.Append("4:3 ");
                        break;
                    case 3:
                        options.Append("16:9 ");
                        break;
                    case 4:
                        options.Append("2:21 ");
                        break;
                    default:
                        options.Append("1:1 ");
                        break;
                }

                // if the user called us, we do not want to start a progress window
				if (Settings.SilentMode || (Boolean)dr["Unattended"] || 
					mi_OwnerForm != null && mi_OwnerForm.WindowState == FormWindowState.Minimized)
					options.Append("-silent ");
				
				options.Append("-auto ");
				options.Append("-close");

                // The field is assigned before WaitForExit so that AbortAction can reach the
                // process while this thread is blocked.
                mi_Process = Process.Start(Settings.QuEncExe, options.ToString());
				mi_Process.WaitForExit();
				mi_Process.Dispose();
				mi_Process = null;
				// The encoder's exit code is not checked: a run that exits, even after
				// AbortAction, returns 0.
				return 0;
			}
			catch (Exception ex)
			{
				// dr is still null if the table has no rows, so that failure returns -1 without a
				// message. Unattended rows also fail silently.
				if (dr != null && !(Boolean)dr["Unattended"])
				{
					MessageBox.Show(mi_OwnerForm, ex.Message, "QuEncProvider");
				}
				return -1;
			}
		}

		#endregion Encode

		#region Config

		public void Config()
		{
			// show a dialog to let admins modify the runtime config
			Settings settings = new Settings();
			// The dialog is modal, and mi_OwnerForm is its parent.
			settings.ShowDialog(mi_OwnerForm);
		}

		#endregion Config
    }
}
