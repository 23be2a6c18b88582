<%@ Page Language="C#" AutoEventWireup="true" Inherits="reference_lss.PdfFeeder" %>
