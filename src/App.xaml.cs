/*
 * Picks the interface design at startup: the file named after --design-preview in preview mode,
 * otherwise the packaged one. It then applies the design to application resources and initializes
 * localization before base startup.
 */
using System;
using System.IO;
using System.Windows;

namespace TgTranslateDemo;

public partial class App : Application
{
    public static InterfaceDesignSettings Design { get; private set; } = new();
    public static bool IsDesignPreview { get; private set; }
    public static string? DesignPreviewProjectRoot { get; private set; }
    public static string? DesignLoadWarning { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        var designerFile = GetArgumentValue(e.Args, "--design-preview");
        if (designerFile is not null)
        {
            IsDesignPreview = true;
            DesignPreviewProjectRoot = InterfaceDesignStore.FindProjectRoot(designerFile);
            try
            {
                Design = InterfaceDesignStore.LoadFromFile(designerFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                // A read failure of these kinds keeps Design at its default instance and records a
                // warning instead of ending startup; any other exception propagates.
                DesignLoadWarning = "设计配置无法读取，已使用默认界面。";
            }
        }
        else
        {
            Design = InterfaceDesignStore.LoadPackaged();
        }
        InterfaceDesignResources.Apply(Resources, Design);
        UiLocalization.Initialize();
        base.OnStartup(e);
    }

    private static string? GetArgumentValue(string[] arguments, string name)
    {
        // The loop stops one short of the end because the flag needs a following value; a trailing
        // flag, or one followed by a blank value, yields null.
        for (var index = 0; index < arguments.Length - 1; index++)
        {
            if (string.Equals(arguments[index], name, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(arguments[index + 1]) ? null : arguments[index + 1];
        }

        return null;
    }
}
