<%@ WebService Language="C#" CodeBehind="RecordStore.asmx.cs" Class="RecordStorageWebService.RecordStore" %>
