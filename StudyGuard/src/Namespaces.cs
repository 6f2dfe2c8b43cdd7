// The desktop files name these namespaces in `using`. Core holds only DiagnosticsWindow and UX only
// InstalledAppsWindow (each used by the one MainWindow file that imports it); Protection is empty.
namespace StudyGuard.Core { }
namespace StudyGuard.UX { }
namespace StudyGuard.Protection { }
