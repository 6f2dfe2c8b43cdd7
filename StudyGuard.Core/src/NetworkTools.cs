using System;
using System.Collections.Generic;

namespace StudyGuard
{
    /// <summary>
    /// Network components (VPN, proxy and campus-network clients) whose closing would cut the
    /// connection. The classroom check names running ones the parent has not yet allowed.
    /// </summary>
    public static class NetworkTools
    {
        // Executable file names, compared without case.
        private static readonly HashSet<string> Executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "clash.exe", "clash-verge.exe", "clash for windows.exe", "mihomo.exe", "v2rayn.exe", "v2ray.exe", "xray.exe", "shadowsocks.exe",
            "openvpn.exe", "openvpn-gui.exe", "wireguard.exe", "tailscaled.exe", "tailscale-ipn.exe", "zerotier-one_x64.exe",
            "easyconnect.exe", "svpnservice.exe", "atrust.exe", "forticlient.exe", "vpnui.exe", "vpnagent.exe", "pangpa.exe",
            "drcom.exe", "drclient.exe", "8021x.exe", "rgsupplicant.exe", "srun3000.exe", "inode client.exe"
        };

        /// <summary>True when the file name of a running process's path is a known network component.</summary>
        public static bool Recognized(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            path = path.Trim();
            return Executables.Contains(path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1));
        }
    }
}
