using RENVITOR.Data.Dataset;
using System;

namespace RENVITOR.Data
{
    public interface IDataConnection : IDisposable
    {
        /// <summary>
        /// 初始化
        /// </summary>
        void Init(ProviderContext context);
        /// <summary>
        /// Takes the same context as Init, which is expected to be called first.
        /// </summary>
        void Start(ProviderContext context);
        /// <summary>
        /// 停止
        /// </summary>
        void Stop();
        /// <summary>
        /// 是否已经连接
        /// </summary>
        bool IsConnected { get; }
    }
}
