/*
 * Data shapes filled by XmlSerializer: a list of template clips, each naming its id and its
 * parent's id.
 */
using System.Collections.Generic;

namespace SYREVIK
{
    /// <summary>
    /// テンプレート定義ファイル (XmlSerializer)
    /// </summary>
    public class TemplateXml
    {
        public List<ClipSource> list = new List<ClipSource>();
    }

    public class ClipSource
    {
        public string id;
        public string parentid;
    }
}
