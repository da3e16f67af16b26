// Page markers: MauiProgram registers [StaticPage] pages once for the app (singleton); [Modal]
// marks a page shown modally, made anew each time it is shown.
namespace Terminus.Helpers;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class StaticPageAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ModalAttribute : Attribute { }
