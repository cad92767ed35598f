namespace TorroRia.Sdk
{
    /// <summary>
    /// 处理结果类别
    /// </summary>
    public class BaseResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccessed { get; set; }

        /// <summary>
        /// 处理结果码
        /// </summary>
        public ResultCode Code { get; set; }

        /// <summary>
        /// 描述信息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public BaseResult(bool isSuccessed, ResultCode code)
        {
            IsSuccessed = isSuccessed;
            Code = code;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public BaseResult(bool isSuccessed, string message)
        {
            IsSuccessed = isSuccessed;
            Message = message;
        }
    }
}
