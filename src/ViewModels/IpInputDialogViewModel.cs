using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ButtonResult = MsBox.Avalonia.Enums.ButtonResult;
using Icon = MsBox.Avalonia.Enums.Icon;

namespace ixvaZo.LinkSync.ViewModels;

public partial class IpInputDialogViewModel : ViewModelBase {
    [ObservableProperty] private string _ipAddress = "";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// Invoked with true after the share check succeeds and with false on cancel. The owner decides
    /// what each value means.
    /// </summary>
    public Action<bool>? OkCallback { get; set; }

    [RelayCommand]
    private async Task ConnectTargetPCAsync() {
        if (string.IsNullOrWhiteSpace(IpAddress)) {
            HasError = true;
            ErrorMessage = "请输入IP地址";
            return;
        }

        // Only IPv4 addresses are accepted: the target's server listens on IPv4 and a raw IPv6
        // address is not valid in a UNC path. IPAddress.TryParse also accepts shortened numeric
        // forms, and a hostname is rejected here even though the UNC path could take one.
        if (!IsValidIpAddress(IpAddress)) {
            HasError = true;
            ErrorMessage = "请输入有效的IP地址";
            return;
        }

        string targetIpOrHostname = IpAddress;

            // 检查路径是否为空
    if (string.IsNullOrWhiteSpace(targetIpOrHostname))
        throw new ArgumentException("目标地址不能为空", nameof(targetIpOrHostname));

    // 构造 UNC 路径
    var uncPath = $@"\\{targetIpOrHostname}\C$";

    Console.WriteLine($"🔍 正在检查 SMB 访问权限: {uncPath}");

    var errStrBuilder = new StringBuilder();
    var connect_success = false;

    // Directory.EnumerateFileSystemEntries already opens the share when it is called, so it runs
    // on a background thread and a slow or offline target does not freeze the window. Any access
    // failure lands in the catch blocks below.
    try
    {
        // 尝试枚举根目录内容
        var entries = await Task.Run(() => Directory.EnumerateFileSystemEntries(uncPath));

        // 尝试读取至少一项（触发实际网络请求）
        await Task.Run(() => entries.Take(1).FirstOrDefault());
        connect_success = true;
    }
    catch (UnauthorizedAccessException)
    {
       errStrBuilder.AppendLine( $"❌ 拒绝访问 {uncPath}：当前用户无权限。");
       errStrBuilder.AppendLine( "   请确保：");
       errStrBuilder.AppendLine( "   1. 你两台电脑使用相同的用户名和密码");
       errStrBuilder.AppendLine( "   2. 你的账号是这两台电脑的本地管理员");
    }
    catch (DirectoryNotFoundException)
    {
        errStrBuilder.AppendLine($"❌ 共享路径不存在：{uncPath}");
        errStrBuilder.AppendLine("   可能原因：");
        errStrBuilder.AppendLine("   - B 电脑未开启管理共享（C$）");
        errStrBuilder.AppendLine("   - B 电脑未启用‘文件和打印机共享’");
        errStrBuilder.AppendLine("   - 目标 IP/主机名错误或电脑离线");
    }
    catch (IOException ioEx) when (ioEx.Message.Contains("网络路径") || ioEx.Message.Contains("network path"))
    {
        errStrBuilder.AppendLine($"❌ 网络错误：无法连接到 {targetIpOrHostname}");
        errStrBuilder.AppendLine("   请确认：");
        errStrBuilder.AppendLine("   - 目标电脑已开机并联网");
        errStrBuilder.AppendLine("   - 两台电脑在同一局域网");
        errStrBuilder.AppendLine("   - 防火墙未阻止 SMB（TCP 445 端口）");
    }
    catch (Exception ex)
    {
        errStrBuilder.AppendLine($"❌ 未知错误访问 {uncPath}: {ex.Message}");
    }

        // The callback runs only on success. On failure the dialog stays open and shows the
        // collected messages.
        if (connect_success) {
                OkCallback?.Invoke(true);
            }
            else {
                MsBox.Avalonia.Base.IMsBox<ButtonResult> box
                            = MessageBoxManager
                            .GetMessageBoxStandard(
                             "连接失败", errStrBuilder.ToString(),
                            MsBox.Avalonia.Enums.ButtonEnum.Ok, Icon.None);
                await box.ShowAsync();
                HasError = true;
            }
    }


 [RelayCommand]
    private void Cancel() {
        OkCallback?.Invoke(false);
    }

    private bool IsValidIpAddress(string ipAddress) {
        return IPAddress.TryParse(ipAddress, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;
    }

}
