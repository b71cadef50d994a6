using NPOI.XWPF.UserModel;
using System.Collections.Generic;

namespace Infrastructure.Word
{
    /// <summary>
    /// Reads one Word table into a dictionary whose keys the resolver defines.
    /// </summary>
    public interface IWordTableResolver
    {
        Dictionary<string, object> Resolve(XWPFTable table);
    }
}
