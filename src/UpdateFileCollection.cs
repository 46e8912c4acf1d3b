using System.Collections.Generic;

namespace AutoUpdate
{
    /// <summary>
    /// 待更新的文件列表
    /// </summary>
    public class UpdateFileCollection : List<UpdateFileInfo>
    {
    }
}
