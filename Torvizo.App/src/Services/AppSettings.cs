/*
 * Holds three user preferences: closing to the tray, notifications and starting minimized. All
 * three are on by default.
 */
using System.Text.Json;
using Torvizo.Core.Common;

namespace Torvizo.App.Services;

public sealed class AppSettings
{
    public bool CloseToTray { get; set; } = true;
    public bool Notifications { get; set; } = true;
    public bool StartMinimized { get; set; } = true;
}
