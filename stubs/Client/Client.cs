// 替身：被更新的客户端程序。启动时在工作目录下的 Client.log 追加一行：启动参数和工作目录。
using System;
using System.IO;

class Client
{
    static void Main(string[] args)
    {
        File.AppendAllText("Client.log", "已启动 参数:" + String.Join(" ", args) + " 工作目录:" + Environment.CurrentDirectory + Environment.NewLine);
    }
}
