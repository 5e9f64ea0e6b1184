namespace Drarimex.App.ViewModels;

/// <summary>Model for a page that is coming soon.</summary>
public sealed record ComingSoonPage(
    string Section,
    string Title,
    string TitleAccent,
    string Description,
    IReadOnlyList<string> Points);

/// <summary>Model for the doctor page.</summary>
public sealed record DoctorPage(OverviewViewModel Overview);
