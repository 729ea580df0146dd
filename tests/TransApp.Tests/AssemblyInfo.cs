using Xunit;

// 程序的启动会重建 IocUtil 的容器，测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]
