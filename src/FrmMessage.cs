using System.Windows.Forms;

namespace AutoUpdate
{
    /// <summary>
    /// 消息窗体
    /// </summary>
    public class FrmMessage : Form
    {
    }
}
