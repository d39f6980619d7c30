namespace RainDriver.App.Tools;

/// <summary>A three-way answer: yes, no, or undecided when the facts don't tell.</summary>
public enum Tri { Yes, No, Unknown }
