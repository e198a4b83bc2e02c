namespace Hive.IsvXRay.Core;

/// <summary>The source language of the analysed element.</summary>
public enum CodeLanguage { CSharp, Xpp }
