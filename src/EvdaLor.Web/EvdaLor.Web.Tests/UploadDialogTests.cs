/*
 * These tests drive UploadDialog.aspx through the shared cookie-keeping client and check uploads,
 * listing, rename, delete, folder creation and refusals. They run against files written to disk
 * under the stores' folders. Open, Upload and Post share one session, so an Open must come before
 * a Post for the dialog to find the store's settings. Random file names let a test find its own
 * files among those left by earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using Xunit;

namespace EvdaLor.Web.Tests
{
	public class UploadDialogTests
	{
		// Default.aspx stores the settings of its buttons, then the dialog reads them.
		static string Open(string query)
		{
			Site.Get("Default.aspx");
			return Site.Get("UploadDialog.aspx?Id=" + query);
		}

		static string Post(string id, string action, string file, string name)
		{
			// This sends no Default.aspx request of its own. It relies on an earlier Open in the
			// same cookie session having left the settings for this id.
			return Site.Post("UploadDialog.aspx?Id=" + id, new FormUrlEncodedContent(new Dictionary<string, string> { { "do", action }, { "file", file }, { "name", name } }));
		}

		static string Upload(string id, string name, byte[] bytes)
		{
			MultipartFormDataContent content = new MultipartFormDataContent();
			content.Add(new StringContent("Upload"), "do");
			content.Add(new ByteArrayContent(bytes), "upload", name);
			// The Open puts the settings in place before the multipart post, which carries the
			// file under the field name "upload".
			Open(id);
			return Site.Post("UploadDialog.aspx?Id=" + id, content);
		}

		static byte[] Png(int width, int height)
		{
			using (Bitmap bitmap = new Bitmap(width, height))
			using (MemoryStream stream = new MemoryStream()){
				bitmap.Save(stream, ImageFormat.Png);
				return stream.ToArray();
			}
		}

		static string NewName(string extension)
		{
			// A GUID in "N" form is 32 hex digits, so each name is unique across runs and never
			// matches an earlier file.
			return Guid.NewGuid().ToString("N") + extension;
		}

		[Fact]
		public void EachStoreHandsItsSettingsToTheDialog()
		{
			string session = Open("Picture");
			Assert.Contains("<title>images/</title>", session);
			// Picture has an empty ReturnFunction, so choose() fills the opener's control.
			// ShowDocument instead calls the opener's function.
			Assert.Contains("function choose(value){ window.opener.document.getElementById('Picture').value = value; window.close(); }", session);
			Assert.Contains("value=\"Create folder\"", session);
			string application = Open("ShowDocument");
			Assert.Contains("<title>/documents/</title>", application);
			Assert.Contains("function choose(value){ window.opener.ShowDocument(value); window.close(); }", application);
			string config = Open("Attachment");
			Assert.Contains("<title>documents/</title>", config);
			Assert.Contains("getElementById('Attachment').value = value;", config);
			Assert.DoesNotContain("value=\"Create folder\"", config);
		}

		[Fact]
		public void ADialogWithoutSettingsSaysSo()
		{
			Assert.Contains("This dialog has no settings", Open("Nothing"));
		}

		[Fact]
		public void ChoosingAFileHandsOnItsPathOrItsNameAlone()
		{
			string name = NewName(".txt");
			Assert.Contains(name + " is uploaded.", Upload("Attachment", name, new byte[] { 65, 66 }));
			Assert.Contains("title=\"documents/" + name + "\" onclick=\"choose(this.title)\"", Open("Attachment"));
			// Under ShowDocument only the bare name is handed on, and the link is bolded because
			// it equals the selectedfile query value.
			Assert.Contains("<b><a href=\"javascript://\" title=\"" + name + "\" onclick=\"choose(this.title)\">", Open("ShowDocument&selectedfile=" + name));
		}

		[Fact]
		public void UploadRefusesWhatTheSettingsRefuse()
		{
			string name = NewName(".png");
			Assert.Contains(name + " is uploaded.", Upload("Picture", name, Png(20, 10)));
			Assert.Contains("title=\"images/" + name + "\"", Open("Picture"));
			Assert.Contains("Only jpg,gif,png files can be uploaded.", Upload("Picture", NewName(".txt"), new byte[] { 65 }));
			// 200001 bytes is one over the limit. The size check comes before the image check, so
			// these zero bytes are never decoded.
			Assert.Contains("The file is larger than 200000 bytes.", Upload("Picture", NewName(".png"), new byte[200001]));
			Assert.Contains("The image must be -1..800 wide and -1..600 high", Upload("Picture", NewName(".png"), Png(801, 10)));
			// One byte is not an image, so decoding fails and the bounds message is returned.
			Assert.Contains("The image must be", Upload("Picture", NewName(".png"), new byte[] { 65 }));
		}

		[Fact]
		public void DeleteRenameAndCreateFolderChangeTheFolder()
		{
			string name = NewName(".png"), renamed = NewName(".gif"), folder = NewName("");
			Upload("Picture", name, Png(10, 10));
			Post("Picture", "Rename", name, renamed);
			string page = Open("Picture");
			Assert.DoesNotContain(name, page);
			Assert.Contains("title=\"images/" + renamed + "\"", page);
			Assert.Contains("Only jpg,gif,png files are allowed.", Post("Picture", "Rename", renamed, NewName(".txt")));
			// The old name no longer exists after the earlier rename, so File.Move throws. With
			// exceptions hidden, that becomes "Rename failed."
			Assert.Contains("Rename failed.", Post("Picture", "Rename", name, NewName(".png")));
			// This path leads from the test output folder to the web project's images folder. The
			// .txt file is written there directly because the dialog would refuse it.
			string hidden = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../EvdaLor.Web/images/", NewName(".txt"));
			File.WriteAllText(hidden, "");
			Assert.Contains("Only jpg,gif,png files are allowed.", Post("Picture", "Rename", Path.GetFileName(hidden), NewName(".png")));
			// Delete needs an allowed file type, so a .txt file falls through to the "not allowed"
			// branch and is left on disk.
			Assert.Contains("Delete is not allowed here.", Post("Picture", "Delete", Path.GetFileName(hidden), null));
			Assert.True(File.Exists(hidden));
			Post("Picture", "Delete", renamed, null);
			Assert.DoesNotContain(renamed, Open("Picture"));
			Post("Picture", "Create folder", null, folder);
			// UrlEncode writes the slash as %2f, and the link is HTML-encoded, hence &amp;.
			Assert.Contains("&amp;dir=" + folder + "%2f\">" + folder + "/</a>", Open("Picture"));
			Assert.Contains("<title>images/" + folder + "/</title>", Open("Picture&dir=" + folder + "/"));
			// "folder/../../" resolves above the root, so the dialog falls back to the root.
			Assert.Contains("<title>images/</title>", Open("Picture&dir=" + folder + "/../../"));
		}

		[Fact]
		public void ActionsAreRefusedInDemoModeOrWhenOff()
		{
			string folder = NewName("");
			Open("Picture");
			Assert.Contains("Demo mode: nothing is changed.", Post("ShowDocument", "Create folder", null, folder));
			Assert.Contains("Create folder is not allowed here.", Post("Attachment", "Create folder", null, folder));
			Assert.DoesNotContain(folder, Open("Attachment"));
			string missing = NewName(".txt");
			// Renaming a file that does not exist fails, and the test expects the reported message
			// to name that file.
			Assert.Contains(missing, Post("Attachment", "Rename", missing, NewName(".txt")));
		}
	}
}
