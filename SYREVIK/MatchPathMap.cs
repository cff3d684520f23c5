/*
 * Assigns sequential integer ids to the string ids of a template's clip sources and turns a list
 * of matched templates back into a dotted path of names. BuildId must run before the instance
 * GetMatchPath, which looks the names up in IdNameMap. The static GetMatchPath instead converts
 * each numeric id to a value of type T and uses that value's string form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYREVIK
{
    public class MatchPathMap
    {
        public Dictionary<string, int> IdMap = new Dictionary<string,int>();
        public Dictionary<int, string> IdNameMap = new Dictionary<int,string>();

        public MatchPathMap()
        {
        }
        /// <summary>
        /// Returns the text after the last dot, e.g. "menu.main.ok" gives "ok", or null when there
        /// is no dot.
        /// </summary>
        private string parseID(string orgId)
        {
            int lastdot = orgId.LastIndexOf('.');
            if(lastdot == -1)
            {
                return null;
            }
            return orgId.Substring(lastdot + 1);
        }

        /// <summary>
        /// Numbering starts at 1 and follows list order; for each source with a non-blank parentid,
        /// the parent is numbered before the child the first time each is seen. For example, (A
        /// with parent R) then (B with parent A) gives R=1, A=2, B=3. Sources with a blank parentid
        /// are not numbered.
        /// </summary>
        public void BuildId(TemplateXml template)
        {
            this.IdMap.Clear();
            this.IdNameMap.Clear();
            int id = 1;
            for (int i = 0; i < template.list.Count(); i++)
            {
                ClipSource source = template.list[i];
                if (!string.IsNullOrWhiteSpace(source.parentid))
                {
                    if (!this.IdMap.ContainsKey(source.parentid))
                    {
                        this.IdMap[source.parentid] = id;
                        this.IdNameMap[id] = source.parentid;
                        id++;
                    }
                    if (!this.IdMap.ContainsKey(source.id))
                    {
                        this.IdMap[source.id] = id;
                        this.IdNameMap[id] = source.id;
                        id++;
                    }
                }
            }
        }

        /// <summary>
        /// Starts with the root's last segment and appends each matched template's last segment,
        /// e.g. "main.menu.ok". An empty result gives "" even for a valid root, and an id missing
        /// from IdNameMap throws KeyNotFoundException.
        /// </summary>
        public string GetMatchPath(List<MatchImage> matchResult, int rootid)
        {
            string text = "";
            if(matchResult.Count() <= 0)
            {
                return "";
            }


            string name;
            name = IdNameMap[rootid];
            text = parseID(name);

            for (int i = 0; i < matchResult.Count(); i++)
            {
				name = IdNameMap[matchResult[i].id];
                text += "." + parseID(name);
            }
            return text;
        }

        /// <summary>
        /// Enum.Parse accepts a member name or numeric text and throws ArgumentException for text
        /// it cannot parse.
        /// </summary>
        public static T ToEnum<T>(String val)
        {
            return (T)Enum.Parse(typeof(T), val);
        }
        public static string GetMatchPath<T>(List<MatchImage> matchResult, object rootid)
        {
            string text = "";
            if(matchResult.Count() <= 0)
            {
                return "";
            }
            string name;
            System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
            for (int i = 0; i < matchResult.Count(); i++)
            {
                // Converts the id's decimal text with T's TypeConverter; for an enum, id 3 becomes
                // the member with value 3 and that member's name is used. The root is written with
                // its own ToString.
                name = ((T)converter.ConvertFromString(matchResult[i].id.ToString())).ToString();
                text += ((i == 0) ? (rootid.ToString()) + "." : ".") + name;
            }
            return text;
        }
    }
}
