<%@ Page Language="C#" Inherits="EvdaLor.Web.UI.UploadDialog" EnableViewState="false" %>
