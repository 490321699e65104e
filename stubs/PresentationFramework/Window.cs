// Stand-in for WPF's PresentationFramework, which Mono lacks. The library builds against the real
// reference assemblies; this only lets Mono resolve StartUp.Run(Window, ...) beside the Form
// overload at run time. WPF does not run here.
namespace System.Windows
{
    public class Window
    {
    }
}
