namespace Drarimex.App.ViewModels;

/// <summary>Gaming or creative side.</summary>
public enum Side { Gaming, Creative }
