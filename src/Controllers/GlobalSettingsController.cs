/*
 * Holds one GlobalSettings instance for the whole process, created with the class and handed out
 * by reference, so every caller sees the same changes.
 */
using ixvaZo.LinkSync.Models;

namespace ixvaZo.LinkSync.Controllers;

public static class GlobalSettingsController
{
    private static readonly GlobalSettings _settings = new();

    /// <summary>
    /// 返回程序唯一的全局设置对象
    /// </summary>
    public static GlobalSettings GetSettings() => _settings;
}
