/*
 * These tests check the HTML that Default.aspx renders for its upload-dialog triggers: a button, a
 * read-only text box, a plain link and a page link. Each trigger is expected to open
 * UploadDialog.aspx in a window named 'browse', with its Id and, when one is known, a preselected
 * file.
 */
using Xunit;

namespace EvdaLor.Web.Tests
{
	public class UploadDialogButtonTests
	{
		/// <summary>
		/// The script adds '&amp;selectedfile=' only when the Picture box is not empty, so an empty
		/// box opens the dialog with no preselection.
		/// </summary>
		const string m_OpenPicture = "var host = window.open('UploadDialog.aspx?Id=Picture' + ((document.getElementById('Picture').value!='') ? '&selectedfile=' + document.getElementById('Picture').value : ''), 'browse', 'width=750,height=370,status=yes,resizable=yes'); host.focus();";

		[Fact]
		public void ButtonOpensTheDialogWithTheTextBoxValue()
		{
			Assert.Contains("<input type=\"button\" value=\" ... \" onClick=\"" + m_OpenPicture + "\" />", Site.Get("Default.aspx"));
		}

		[Fact]
		public void TextBoxIsReadOnlyAndOpensTheDialog()
		{
			string page = Site.Get("Default.aspx");
			Assert.Contains("id=\"Picture\" onkeydown=\"return false;\"", page);
			// Inside this attribute the script is HTML-encoded. Apostrophes become &#39; and the
			// ampersand before selectedfile becomes &amp;, which the two Replace calls reproduce.
			Assert.Contains("onClick=\"this.blur();" + m_OpenPicture.Replace("'", "&#39;").Replace("&s", "&amp;s") + "\"", page);
		}

		[Fact]
		public void LinkOpensTheDialogForItsFunctionAndPreselectedFile()
		{
			Assert.Contains("<a href=\"javascript://\" class=\"dialoglink\" onClick=\"var host = window.open('UploadDialog.aspx?Id=ShowDocument&selectedfile=readme.txt', 'browse', 'width=750,height=370,status=yes,resizable=yes'); host.focus();\">Choose a document</a>", Site.Get("Default.aspx"));
		}

		[Fact]
		public void JavascriptLinkOpensTheDialogFromTheCallersTrigger()
		{
			string page = Site.Get("Default.aspx");
			Assert.Contains("<input type=\"button\" value=\"Browse pictures\" onclick=\"" + m_OpenPicture + "\" />", page);
			// The target 'browse' is the window name that window.open uses, so this link loads the
			// dialog into that same window.
			Assert.Contains("href=\"UploadDialog.aspx?Id=Picture\" target=\"browse\">Pictures</a>", page);
		}
	}
}
