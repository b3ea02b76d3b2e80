public sealed class MainApplication : System.Windows.Application {
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public void InitializeComponent() {
        StartupUri = new System.Uri(ResourceKeys.GetString(-271032435), System.UriKind.Relative);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    [System.STAThread]
    public static void Main() {
        MainApplication app = new MainApplication();
        app.InitializeComponent();
        app.Run();
    }
}
