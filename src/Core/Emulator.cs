namespace SyreDor.Core
{
    /// <summary>一台虚拟机</summary>
    public sealed class Avd
    {
        public string Name = "";
        public string Dir = "";
        public string Display = "";
        public string Image = "";      // 系统镜像
        public int RamMB;              // 内存 (MB)
        public int Cores;              // CPU 个数
        public int Api;                // 系统镜像的 Android API 级别
    }

    /// <summary>一个可选的系统镜像</summary>
    public sealed class SysImage
    {
        public string Rel = "";  // 相对 SDK 根目录的路径
        public int Api;          // Android API 级别
        public string Tag = "";
        public string Abi = "";
        public override string ToString() { return "Android API " + Api + " - " + Tag + " - " + Abi; }
    }

    /// <summary>虚拟机的配置档：内存与 CPU 核数。</summary>
    public sealed class Profile
    {
        public string Id;
        public int RamMB;
        public int Cores;

        public Profile(string id, int ram, int cores)
        {
            Id = id; RamMB = ram; Cores = cores;
        }

        /// <summary>
        /// Lite comes first on purpose, because Get falls back to All[0] for unknown ids.
        /// </summary>
        public static readonly Profile[] All = new[]
        {
            new Profile("lite",        1536, 2),
            new Profile("balanced",    2048, 2),
            new Profile("performance", 3072, 4)
        };

        public static Profile Get(string id)
        {
            foreach (Profile p in All) if (p.Id == id) return p;
            // An unknown or null id falls back to the first profile.
            return All[0]; // 默认选最省内存的「轻量」
        }
    }
}
