namespace TorroRia.Sdk
{
    /// <summary>
    /// SDXPackage类型的字符串定义
    /// </summary>
    public class PackageTypesConstants
    {
        /// <summary>
        /// SDEDK开发工具包类型
        /// </summary>
        public const string SDSDK = "SDSDK";

        /// <summary>
        /// 工作负载包类型
        /// </summary>
        public const string WORKLOAD = "SDSDK-WORKLOAD";

        /// <summary>
        /// SDSDK核心包类型
        /// </summary>
        public const string CORE = "SDSDK-CORE";

        /// <summary>
        /// 扩展插件包类型
        /// </summary>
        public const string EXTENSION = "SDSDK-EXTENSION";

        /// <summary>
        /// 本地化语言包类型
        /// </summary>
        public const string LANGUAGE = "SDSDK-LANGUAGE";

        /// <summary>
        /// 环境变量工具包类型
        /// SDSDK-ENVIRONMENT-X64 工具包
        /// SDSDK-ENVIRONMENT-X86 工具包
        /// </summary>
        public const string ENVIRONMENT = "SDSDK-ENVIRONMENT";

        public const string INSTALLER = "SDSDK-INSTALLER";

        public const string UPGRADE = "SDSDK-UPGRADE";
    }
}
