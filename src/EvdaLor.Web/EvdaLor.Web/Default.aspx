<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head>
	<title>UploadDialogButton</title>
	<script type="text/javascript">
	function ShowDocument(path){ document.getElementById('Chosen').innerHTML = path; }
	</script>
	<script runat="server">
	void Page_Load(object sender, EventArgs e){ PictureLink.NavigateUrl = PictureButton.Link; }
	</script>
</head>
<body>
	<form id="Form" runat="server">
		<p>Picture:
			<asp:TextBox ID="Picture" runat="server" />
			<evd:UploadDialogButton ID="PictureButton" runat="server" ControlToFill="Picture"
				AllowDelete="true" AllowEdit="true" AllowCreateDirectory="true"
				MaxBytes="200000" MaxWidth="800" MaxHeight="600" />
			<input type="button" value="Browse pictures" onclick="<%= PictureButton.JavascriptLink %>" />
			<asp:HyperLink ID="PictureLink" runat="server" Target="browse" Text="Pictures" />
		</p>
		<p>Document:
			<evd:UploadDialogButton ID="DocumentLink" runat="server" ControlToFill=""
				Text="Choose a document" CssClass="dialoglink" PreselectedFile="readme.txt"
				DataStore="Application" FileNameOnly="true" UploadDirectory="documents/" FileTypes="txt,pdf"
				DemoMode="true" ShowUploadFirst="true" ReturnFunction="ShowDocument" />
			<span id="Chosen"></span>
		</p>
		<p>Attachment:
			<asp:TextBox ID="Attachment" runat="server" />
			<evd:UploadDialogButton ID="AttachmentButton" runat="server" ControlToFill="Attachment" DataStore="Config" />
		</p>
	</form>
</body>
</html>
