// The desktop files name these namespaces in `using`; they hold no types of their own.
namespace StudyGuard.Core { }
namespace StudyGuard.UX { }
namespace StudyGuard.Protection { }
