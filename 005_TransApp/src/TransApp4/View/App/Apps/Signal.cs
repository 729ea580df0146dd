// 临时占位：Signal-App.cs 需要 002 的大部分（等 Signal 的 issue），暂不编译；
// 这个什么都不加的 Signal 只让 AppFactory 能编译，Signal-App.cs 进入构建时删掉本文件。
namespace TransApp.View.App
{
    class Signal : BaseApp
    {
        public Signal(string ID) : base(ID)
        {
            AppType = enumAppType.Signal;
        }
    }
}
