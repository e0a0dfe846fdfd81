using System;
using System.Data;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Text;

namespace QuEncProvider
{
	/// <summary>
	/// A class for generating a AVISynth-script for QuEnc
	/// </summary>
	public class AviSynthWriter
	{
		public AviSynthWriter()
		{
		}

		/// <summary>
		/// Write the AVISynth-script to the AVIFile path
		/// </summary>
		/// <param name="data">DataSet containing the XMLEncoderData-Table to encode</param>
		/// <returns>filename of the written script-file</returns>
		public String WriteScript(DataSet data)
		{
			// The script sits next to the AVIFile with an .avs extension, and any earlier file
			// there is overwritten.
			string fileName = Path.ChangeExtension(data.Tables[0].Rows[0]["AVIFile"].ToString(), ".avs");
			using (StreamWriter writer = new StreamWriter(fileName, false, Encoding.ASCII))	// encoding ASCII => AviSynth only likes tabs and newlines if written by Notepad
			{
				// The whole DataSet is exposed as XML, so the template can read any table, not
				// only the first.
				XmlDataDocument xmlData = new XmlDataDocument(data);
				XslTransform transform = new XslTransform();
				// The template path is read on every call, so a change Encode makes just before
				// takes effect.
				transform.Load(Settings.AVSTemplateFile);
				transform.Transform(xmlData.CreateNavigator(), null, writer, null);
			}
			return fileName;
		}
	}
}
