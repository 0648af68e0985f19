namespace Example06_3DAnimation02
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
