<%@ Page Language="C#" Inherits="com.belrabex.servlet.editorservice" ValidateRequest="false" %>
