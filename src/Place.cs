namespace Runway.Desktop;

/// <summary>Where a link is handled.</summary>
public enum Place { InWindow, Browser, Nowhere }

/// <summary>Where a link that asks for a new window is opened.</summary>
public enum NewWindowPlace { DocumentWindow, MainWindow, Browser, Nowhere }
