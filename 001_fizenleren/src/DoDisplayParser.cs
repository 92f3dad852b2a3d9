/*
 * Turns an XML display command into a DoDisplay object in two steps. Validate loads the string
 * into the stored XmlDocument, and GetParameters then walks the root element's children into rows
 * and the Clear and Active flags. GetParameters reads the document that Validate sets, so Validate
 * must succeed first. Failures in either step are reported through HasErrorMessage, or through a
 * debug break when no handler is attached, and come back as false or null.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoErrors;

namespace fi.zenleren
{
	internal class DoDisplayParser
	{
		private XmlDocument m_XMLDocument;
		public event ErrorMessageEventHandler HasErrorMessage;
		/// <summary>
		/// Reset to true on each Validate call; the validation handler or a load exception clears
		/// it.
		/// </summary>
		private bool m_IsValid = true;
	
		private void OnErrors(string functionName, string errorMessage)
		{
			if(HasErrorMessage != null) 
				HasErrorMessage("DoDisplayParser", functionName, errorMessage);
			else
			{
				Debugging.BreakHere("DoDisplayParser", functionName, "[Event not handled] " + errorMessage);
			}
		}

		public bool Validate(string message)
		{
			m_IsValid = true;
			try
			{
				XmlReaderSettings settings = new XmlReaderSettings();
				// With validation off, Load only checks that the XML is well formed, and malformed
				// input throws into the catch blocks below.
				settings.ValidationType = ValidationType.None;
				settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(EMVValidationEventHandler);
			
				MemoryStream msOperation = new MemoryStream();
				Encoding encUTF8 = new UTF8Encoding();
			
				// Convert response string to byte[]
				msOperation.Write(encUTF8.GetBytes(message),0,encUTF8.GetByteCount(message));
				// Rewinds to the first byte; without this the reader would start at the end of the
				// stream and Load would find no content.
				msOperation.Seek(0, System.IO.SeekOrigin.Begin);

				XmlReader readerOperation = XmlReader.Create(msOperation, settings);
				m_XMLDocument = new XmlDocument();
				m_XMLDocument.Load(readerOperation);

				if(m_IsValid)
					return true;
				else
					return false;
			}
			catch(UnauthorizedAccessException e)
			{
				this.OnErrors("Validate(A)", e.Message);
				m_IsValid = false;
			}
			catch(Exception e) 
			{
				this.OnErrors("Validate(B)", e.Message);
				m_IsValid = false;
			}
			
			return false;
		}


		public void EMVValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs args)
		{
			m_IsValid = false;
		}


		#region (4) GetParameters
		private void ProcessRowText(XmlNode tempNode, ref DisplayRow dr)
		{
			XmlNodeList childNodes = tempNode.ChildNodes;
			string localName = "";

			foreach (XmlNode temp in childNodes)
			{
				// just a proper element node
				if (temp.NodeType == XmlNodeType.Element)
				{
					localName = temp.Name;

					if (localName.Equals("Row"))
					{
						// Convert.ToByte throws on non-numeric text or values outside 0–255, and
						// GetParameters catches that and returns null.
						dr.RowNumber = Convert.ToByte(temp.InnerText);
					}
					else if (localName.Equals("Inverse"))
					{
						dr.Inverse = Convert.ToBoolean(temp.InnerText);
					}
					else if (localName.Equals("Alignment"))
					{
						// Any alignment text other than these three leaves Alignment unchanged.
						if (temp.InnerText.Equals("Left"))
							dr.Alignment = 0x80;
						else if (temp.InnerText.Equals("Center"))
							dr.Alignment = 0x40;
						else if (temp.InnerText.Equals("Right"))
							dr.Alignment = 0x20;
					}
					else if (localName.Equals("Text"))
					{
						dr.Text = temp.InnerText;
					}
				}
			}
		}

		/// <param name="tempNode">XmlNode, which temp.ChildPropertyNodes are processed</param>
		private void ProcessChildNodes(XmlNode tempNode, ref DoDisplay dp, ref string tempTag, ref string tempValue)
		{
			XmlNodeList childPropertyNodes = tempNode.ChildNodes;
			DisplayRow dr;

			foreach (XmlNode temp in childPropertyNodes)
			{
				// just a proper element node
				
				if (temp.NodeType == XmlNodeType.Element)
				{
					if(temp.Name.Equals("RowText"))
					{
						// Each RowText element gets a fresh row, so rows are added in document
						// order, and fields missing from the element keep their defaults.
						dr = new DisplayRow();
						ProcessRowText(temp, ref dr);
						dp.Rows.Add(dr);
					}
					else if(temp.Name.Equals("Clear"))
					{
						dp.ClearScreen = Convert.ToBoolean(temp.InnerText);
					}
					else if(temp.Name.Equals("Active"))
					{
						dp.Active = Convert.ToBoolean(temp.InnerText);
					}

				}
				// just a text node
				if (temp.NodeType == XmlNodeType.Text)
				{
				
					// tempTag is never set, so it stays "" from GetParameters and neither branch
					// matches; text nodes directly under the root only land in tempValue.
					if(tempTag.Equals("Clear"))
					{
						dp.ClearScreen = Convert.ToBoolean(temp.Value);
					}
					else if(tempTag.Equals("Active"))
					{
						dp.Active = Convert.ToBoolean(temp.Value);
					}
				
					// Each text node overwrites tempValue, so only the last one is kept.
					tempValue = temp.Value;
				}

			}
		}


		/// <summary>
		/// Returns null rather than a partial object when any conversion fails; for example, Clear
		/// with the text "yes" makes Convert.ToBoolean throw.
		/// </summary>
		public DoDisplay GetParameters()
		{
			DoDisplay dp = new DoDisplay();
						
			try
			{
				string tempTag = "";
				string tempValue = "";
				XmlNode xNode = m_XMLDocument.DocumentElement;
				ProcessChildNodes(xNode, ref dp, ref tempTag, ref tempValue);

				return dp;
			}
			catch(Exception e)
			{
				this.OnErrors("GetParameters", e.Message);
			}

			return null;
		}
		#endregion
	}
}
