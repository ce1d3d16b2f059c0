// Compatibilidade net48 da janela: o que o Windows Forms do .NET Framework (e do Mono) não tem e as
// páginas usam. Application.SetHighDpiMode pede SetProcessDPIAware; TextBox.PlaceholderText usa o
// texto de ajuda do próprio controlo do Windows (EM_SETCUEBANNER). Sob Mono nenhum dos dois se vê.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class Net48Compat
    {
        static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => mode != HighDpiMode.DpiUnaware && Windows && SetProcessDPIAware();
        }

        extension(TextBox t)
        {
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(t, out var s) ? s : "";
                set
                {
                    placeholders.Remove(t);
                    placeholders.Add(t, value);
                    if (!Windows) return;
                    void Apply() => SendMessage(t.Handle, 0x1501, (IntPtr)1, value);
                    if (t.IsHandleCreated) Apply(); else t.HandleCreated += (_, _) => Apply();
                }
            }
        }
    }
}
