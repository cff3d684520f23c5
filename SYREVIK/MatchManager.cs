/*
 * Keeps a tree of templates keyed by id, each pointing to its parent id, and walks that tree
 * against a set of source images to find the chain of best-matching templates. Match stores the
 * images and takes the children of the root. rating evaluates those children in priority order and
 * picks the best one above its threshold. Match then repeats with the winner's children until
 * nothing matches or no children remain, leaving the winners in matchResult. eval dispatches on
 * each template's evaluation type to template matching, gauge scanning, or a combined RGB check
 * that uses three per-channel templates from extraImageSet. Templates must be added and SetRootId
 * called before Match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using macrodev;
using System.IO;
using System.Reflection;

namespace SYREVIK
{
    public class MatchManager<_T> : IDisposable
    {
        public Dictionary<int, MatchImage> imageSet;// 일치시킬 Image ID로 부터 MatchImage에의 Map
        /// <summary>
        /// Keys are the id followed by "_R", "_G" or "_B", e.g. "7_G"; filled by AddExtraImage and
        /// read by GetExtraMatchImage.
        /// </summary>
        public Dictionary<string, MatchImage> extraImageSet;// R G B의 mapできるような
        /// <summary>
        /// Replaced at the start of each Match call and read through getTarget during evaluation.
        /// </summary>
        private ParseImageSet images;
        public List<MatchImage> matchResult;// Match된  MatchImage 목록
        private int rootId;
        public string RCPREFIX = "";
        public Assembly assembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Passed to MiscCv.MatchImage2 for templates that target the ExtraR, ExtraG or ExtraB
        /// images.
        /// </summary>
        public int MatchImage2Range = 255;

        public MatchManager()
        {
            imageSet = new Dictionary<int, MatchImage>();
            extraImageSet = new Dictionary<string, MatchImage>();
        }


        /// <summary>
        /// Also sets MatchImage's static assembly, which affects every MatchImage loaded from a
        /// resource afterwards, including those created by other managers.
        /// </summary>
        public void SetRecourceOwnerAssembly(Assembly asm)
        {
            this.assembly = asm;
            MatchImage.SetRecourceOwnerAssembly(asm);
        }

        /// <summary>
        /// Fixed-position overload; MatchImageArea is refused here with an ArgumentException and
        /// has to go through the rectangle overload.
        /// </summary>
        public void AddImage(int parentid, int id, ClipEvalType evaltype, string resource, SourceImageType target, int x, int y, int priority, double require)
        {
            if (evaltype == ClipEvalType.MatchImageArea)
            {
                throw new System.ArgumentException("evaltype = " + evaltype.ToString(), "Denied ClipEvalType");
            }
            MatchImage image = new MatchImage(id, parentid, evaltype, resource, target, x, y, priority, require);
            // name keeps the text after the last dot of the extension-less file name, e.g.
            // "ui.menu.ok.png" gives "ok"; with no dot, LastIndexOf returns -1 and the whole base
            // name is kept.
            string tmp = Path.GetFileNameWithoutExtension(resource);
            image.name = tmp.Substring(tmp.LastIndexOf(".") + 1);
            // A repeated id replaces the earlier entry in imageSet.
            this.imageSet[id] = image;
            if (evaltype == ClipEvalType.ExtraRGBMatchImage)
            {
                this.AddExtraImage(id, resource, require);
            }
        }
        public void AddImage(int parentid, int id, ClipEvalType evaltype, string resource, SourceImageType target, System.Drawing.Rectangle area, int priority, double require)
        {
            MatchImage image = new MatchImage(id, parentid, evaltype, resource, target, area.Left, area.Top, area.Width, area.Height, priority, require);
            string tmp = Path.GetFileNameWithoutExtension(resource);
            image.name = tmp.Substring(tmp.LastIndexOf(".") + 1);
            this.imageSet[id] = image;
            if (evaltype == ClipEvalType.ExtraRGBMatchImage)
            {
                this.AddExtraImage(id, resource, require);
            }
        }


        /// <summary>
        /// Derives three sibling resource names by inserting _R, _G or _B before the extension,
        /// e.g. "img/btn.png" gives btn_R.png in the same directory. Each becomes a Fixed template
        /// at (0, 0) with parent -1 and priority 9999, so pickup (which only takes priority below
        /// 10) never returns it; it is reached only through GetExtraMatchImage.
        /// </summary>
        public void AddExtraImage(int id, string resource, double require)
        {
            string path = Path.GetDirectoryName(resource);
            MatchImage image;
            string name;
            string trsname;
            string basename = Path.GetFileNameWithoutExtension(resource);
            string ext = Path.GetExtension(resource);
            trsname = Path.Combine(path, basename + "_R" + ext);
            image = new MatchImage(id, -1, ClipEvalType.MatchImageMap, trsname, SourceImageType.ExtraR, 0, 0, 9999, require);
            name = string.Format("{0}_R", id);
            this.extraImageSet[name] = image;

            trsname = Path.Combine(path, basename + "_G" + ext);
            image = new MatchImage(id, -1, ClipEvalType.MatchImageMap, trsname, SourceImageType.ExtraG, 0, 0, 9999, require);
            name = string.Format("{0}_G", id);
            this.extraImageSet[name] = image;

            trsname = Path.Combine(path, basename + "_B" + ext);
            image = new MatchImage(id, -1, ClipEvalType.MatchImageMap, trsname, SourceImageType.ExtraB, 0, 0, 9999, require);
            name = string.Format("{0}_B", id);
            this.extraImageSet[name] = image;

        }
        /// <summary>
        /// Returns null for an id that was never added.
        /// </summary>
        public MatchImage GetMatchImage(int id)
        {
            if (this.imageSet.ContainsKey(id) == true)
            {
                return this.imageSet[id];
            }
            return null;
        }
        /// <summary>
        /// The TRS and Extra variants of a channel map to the same key, so both find the template
        /// stored by AddExtraImage; any other target builds no key and finds no such entry.
        /// </summary>
        public MatchImage GetExtraMatchImage(int id, SourceImageType target)
        {
            string name = "";
            switch (target)
            {
                case SourceImageType.TRS_R:
                    name = string.Format("{0}_R", id);
                    break;
                case SourceImageType.TRS_G:
                    name = string.Format("{0}_G", id);
                    break;
                case SourceImageType.TRS_B:
                    name = string.Format("{0}_B", id);
                    break;
                case SourceImageType.ExtraR:
                    name = string.Format("{0}_R", id);
                    break;
                case SourceImageType.ExtraG:
                    name = string.Format("{0}_G", id);
                    break;
                case SourceImageType.ExtraB:
                    name = string.Format("{0}_B", id);
                    break;
            }
            if (this.extraImageSet.ContainsKey(name) == true)
            {
                return this.extraImageSet[name];
            }
            return null;
        }

        /// <summary>
        /// obj must box an int-backed value; anything else makes the unboxing cast throw
        /// InvalidCastException.
        /// </summary>
        public MatchImage GetMatchImage(object obj)
        {
            int id = (int)obj;
            if (this.imageSet.ContainsKey(id) == true)
            {
                return this.imageSet[id];
            }
            return null;
        }


        /// <summary>
        /// Only zeroes the rates; matchX and matchY keep their last values.
        /// </summary>
        public void clearImageRate()
        {
            foreach (int key in imageSet.Keys)
            {
                imageSet[key].matchRate = 0;
            }
        }

        
        /// <summary>
        /// Unpacks the set into the nine-image overload, which builds its own ParseImageSet from
        /// the parts.
        /// </summary>
        public int Match(ParseImageSet images)
        {
            return this.Match(images.RGB, images.GRAY, images.BINARY, images.R, images.G, images.B, images.R256, images.G256, images.B256);
        }
        public int Match(IplImage rgb, IplImage gray, IplImage binary, IplImage imgr, IplImage imgg, IplImage imgb, IplImage imgr256, IplImage imgg256, IplImage imgb256)
        {
            // eval reads this set through getTarget, so it must be in place before any rating
            // call.
            this.images = new ParseImageSet();
            this.images.RGB = rgb;
            this.images.GRAY = gray;
            this.images.BINARY = binary;
            this.images.R = imgr;
            this.images.G = imgg;
            this.images.B = imgb;
            this.images.R256 = imgr256;
            this.images.G256 = imgg256;
            this.images.B256 = imgb256;

            // pickup returns only children with priority below 10, sorted ascending.
            List<MatchImage> list = pickup(rootId);// まずは最初の層をTemplate順にとる

            // A new list is created on each call, so a list taken from an earlier call is left
            // unchanged.
            matchResult = new List<MatchImage>();
            MatchImage match = rating(list);// matchしたLeafを取得
            // Descends one level per pass. Example: root 1, child 4 wins, children of 4 are rated,
            // child 9 wins, and 9 has no children, so the result is [4, 9] and Match returns 2.
            // The loop also stops when rating finds no child above its threshold.
            while(match != null)
            {
                matchResult.Add(match);
                list = pickup(match.id);
                if (list.Count() == 0)
                {
                    break;
                }
                match = rating(list);
            }
            return matchResult.Count();
        }

        /// <summary>
        /// matchResult is created by Match, so this requires at least one Match call first.
        /// </summary>
        public void ClearResult()
        {
            this.matchResult.Clear();
        }



        private void reset()
        {
            foreach(int key in imageSet.Keys)
            {
                MatchImage imgset = imageSet[key];
                imgset.matchX = 0;
                imgset.matchY = 0;
                imgset.matchRate = 0;
            }
        }


        public void SetRootId(int rootid)
        {
            this.rootId = rootid;
        }
        /// <summary>
        /// Same unboxing rule as GetMatchImage(object).
        /// </summary>
        public void SetRootId(object rootid)
        {
            this.rootId = (int)rootid;
        }

        
        public int GetRootId()
        {
            return this.rootId;
        }


        /// <summary>
        /// Collects templates whose parentid equals the given id and whose priority is below 10,
        /// then sorts them ascending by priority. List.Sort does not keep the original order among
        /// equal priorities. Priorities of 10 or more, such as the 9999 of channel templates, are
        /// excluded from the tree walk.
        /// </summary>
        private List<MatchImage> pickup(int parentid = 0)
        {
            List<MatchImage> list = new List<MatchImage>();
            foreach (int key in imageSet.Keys)
            {
                MatchImage img = imageSet[key];
                if (img.parentid == parentid && img.priority < 10)
                {
                    list.Add(img);
                }
            }
            list.Sort(delegate(MatchImage x, MatchImage y) { return (x.priority - y.priority); });
            return list;
        }


        private IplImage getTarget(SourceImageType target)
        {
            return this.images.getImage(target);
        }


        /// <summary>
        /// Maps each gauge type to a scan step and a counted color: (1,0) left to right, (-1,0)
        /// right to left, (0,1) top to bottom, (0,-1) bottom to top. The plain variants count 0 and
        /// the White variants count 255. Any other type leaves the result at 0.
        /// </summary>
        private double ratingImage(IplImage target, MatchImage match, ClipEvalType type)
        {
            double check = 0;
            try
            {
                switch (type)
                {
                    case ClipEvalType.GaugeLeftToRight:
                        check = this.ratingGauge(target, match, new CvScalar(0), 1, 0);
                        break;
                    case ClipEvalType.GaugeRightToLeft:
                        check = this.ratingGauge(target, match, new CvScalar(0), -1, 0);
                        break;
                    case ClipEvalType.GaugeRightToLeftWhite:
                        check = this.ratingGauge(target, match, new CvScalar(255), -1, 0);
                        break;
                    case ClipEvalType.GaugeLeftToRightWhite:
                        check = this.ratingGauge(target, match, new CvScalar(255), 1, 0);
                        break;
                    case ClipEvalType.GaugeTopToBottom:
                        check = this.ratingGauge(target, match, new CvScalar(0), 0, 1);
                        break;
                    case ClipEvalType.GaugeTopToBottomWhite:
                        check = this.ratingGauge(target, match, new CvScalar(255), 0, 1);
                        break;
                    case ClipEvalType.GaugeBottomToTop:
                        check = this.ratingGauge(target, match, new CvScalar(0), 0, -1);
                        break;
                    case ClipEvalType.GaugeBottomToTopWhite:
                        check = this.ratingGauge(target, match, new CvScalar(255), 0, -1);
                        break;
                }
            }
			catch (System.Exception ex) {
                Console.WriteLine("Exception = {0}\r\n{1}", ex.Message, ex.StackTrace);
				// 분명 이런 에러는 나오지 않지만 만일을 위해
			}
            return check;
        }

        /// <summary>
        /// Scans one row or column of the target from one edge, counting pixels equal to cntColor
        /// until the first different value. The count divided by the scan length is the fill level,
        /// e.g. width 50 with the first mismatch at step 40 gives 0.8. The rate is all-or-nothing:
        /// 1.0 if the fill reaches match.require, otherwise 0.
        /// </summary>
        private double ratingGauge(IplImage target, MatchImage match, CvScalar cntColor, int hAdd, int vAdd)
        {
            CvRect rc =target.GetROI();
            // The scan length is the ROI width for horizontal scans and the height for vertical
            // ones; max stays equal to it when every pixel matches.
            int cnt = (hAdd != 0) ? rc.Width : rc.Height;
            int max = cnt;
            // An empty ROI returns 0 without touching match.
            if(cnt == 0)
            {
                return 0;
            }
            int x = (hAdd < 0) ? (rc.Width - 1) : 0;
            int y = (vAdd < 0) ? (rc.Height - 1) : 0;
            for (int i = 0; i < cnt; i++)
            {
                CvScalar tmpcol = target[0, 0];
                try
                {
                    tmpcol = target[y, x];
                }
				catch (System.Exception ex) {//최후의 시도 없어도 될 것이나 시험적으로 넣어 둔다
					
					CvRect rc2 =target.GetROI();
                    Console.WriteLine("x = {0}, y = {1}, rc = {2}\r\n", x, y, rc2);
                    Console.WriteLine("Exception = {0}\r\n{1}", ex.Message, ex.StackTrace);
					
                    // A failed pixel read returns 0 and leaves the match's rate and position
                    // unchanged.
                    return 0;
				}
                if (tmpcol != cntColor)
                {
                    max = i;
                    break;
                }
                x += hAdd;
                y += vAdd;
            }
            double check = ((double)max / cnt);
            // Along the scan axis the position holds the fill as a percentage, and across it the
            // raw count: a horizontal scan with 40 of 50 pixels matching gives matchX 80 and
            // matchY 40.
            match.matchX = (hAdd != 0) ? (int)(check * 100) : max;
            match.matchY = (vAdd != 0) ? (int)(check * 100) : max;

            if (check >= match.require)
            {
                match.matchRate = 1.0;
                return 1.0;
            }
            match.matchRate = 0;
            return 0;
        }


        private double matchImage(IplImage target, MatchImage match)
        {
            double check = MiscCv.MatchImage(target, match.image);
            match.matchRate = check;
            return check;
        }
        /// <summary>
        /// MiscCv.MatchImageArea also writes the found location into matchX and matchY by
        /// reference.
        /// </summary>
        private double matchImageArea(IplImage target, MatchImage match)
        {
            double check = MiscCv.MatchImageArea(target, match.image, ref match.matchX, ref match.matchY);
            match.matchRate = check;
            return check;
        }
        /// <summary>
        /// Wraps one template in a list so it goes through the same evaluation and threshold test;
        /// callers in eval only read the matchRate it stores.
        /// </summary>
        public MatchImage rating(MatchImage match)
        {
            List<MatchImage> list = new List<MatchImage>();
            list.Add(match);
            return this.rating(list);
        }

        /// <summary>
        /// Sets the target image's ROI to the template's area and scores the template according to
        /// evaltype, storing the rate on the template. A NONE target, or an area that SetROI
        /// rejects, yields 0. The ROI is left set on the shared source image after the call.
        /// </summary>
        public double eval(MatchImage match) {
            double check = 0.0d;

            if (match.target != SourceImageType.NONE) {
                IplImage target = getTarget(match.target);
                try {
					target.SetROI(match.area);
                } catch(System.Exception) {
                    return 0.0d; // とりあえずはmatch=0として扱う
                }
                switch(match.evaltype) {
                        // ClipEvalType = ImageMap, ImageGauge, ImageAreaで分ける
                    case ClipEvalType.MatchImageMap:
                        if(match.type == MatchType.Area) {
							throw new System.InvalidOperationException("MatchType.Areaはもう使わない！");
                        }
                        // Per-channel extra templates are scored with MiscCv.MatchImage2 and
                        // MatchImage2Range instead of the plain matcher.
                        if(match.target == SourceImageType.ExtraR || match.target == SourceImageType.ExtraG || match.target == SourceImageType.ExtraB) {
                            check = MiscCv.MatchImage2(target, match.image, this.MatchImage2Range);
                            match.matchRate = check;
                        } else {
                            check = this.matchImage(target, match);
                        }
                        break;
                    case ClipEvalType.MatchImageMapIfColor:// 선택된 칼라만 match rate에 반영, TRS3모드에서 사용
                        // Scored as a right-to-left white gauge, so the result is either 1.0 or 0.
                        check = this.ratingImage(target, match, ClipEvalType.GaugeRightToLeftWhite);
                        break;
                    case ClipEvalType.GaugeLeftToRight:
                    case ClipEvalType.GaugeLeftToRightWhite:
                    case ClipEvalType.GaugeRightToLeft:
                    case ClipEvalType.GaugeRightToLeftWhite:
                    case ClipEvalType.GaugeTopToBottom:
                    case ClipEvalType.GaugeTopToBottomWhite:
                    case ClipEvalType.GaugeBottomToTop:
                    case ClipEvalType.GaugeBottomToTopWhite:
                        check = this.ratingImage(target, match, match.evaltype);
                        break;
                    case ClipEvalType.MatchImageArea:
                        // A zero width or height means the whole image is searched; otherwise the
                        // ROI is set again to the same area.
                        if(match.area.Width == 0 || match.area.Height == 0) {
                            target.ResetROI();
                        } else {
                            target.SetROI(match.area);
                        }
                        check = this.matchImageArea(target, match);
                        break;
                    case ClipEvalType.ExtraRGBMatchImage:
                        // First locates the main template anywhere in the full image, then checks
                        // the three channel templates at the position that was found.
                        target.ResetROI();
                        check = this.matchImageArea(target, match);
                        match.matchRate = check / 4.0d;// 예비확인용
                        try {
                            // TRS_R
                            MatchImage imgR = this.GetExtraMatchImage(match.id, SourceImageType.TRS_R);
                            imgR.target = SourceImageType.TRS_R;
                            // Each channel template is moved to the main match's location and
                            // keeps the width and height it got from its own template at
                            // construction.
                            imgR.area.Left = match.matchX;
                            imgR.area.Top = match.matchY;
                            // Because target is now TRS_R rather than ExtraR, eval scores this
                            // template on the plain matchImage path; only the matchRate it stores
                            // is used below.
                            this.rating(imgR);

                            // TRS_G
                            MatchImage imgG = GetExtraMatchImage(match.id, SourceImageType.TRS_G);
                            imgG.target = SourceImageType.TRS_G;
                            imgG.area.Left = match.matchX;
                            imgG.area.Top = match.matchY;
                            this.rating(imgG);

                            // TRS_B
                            MatchImage imgB = GetExtraMatchImage(match.id, SourceImageType.TRS_B);
                            imgB.target = SourceImageType.TRS_B;
                            imgB.area.Left = match.matchX;
                            imgB.area.Top = match.matchY;
                            this.rating(imgB);

                            // All three channels must reach the main template's require: with
                            // require 0.9, channel rates of 0.95, 0.92 and 0.85 give 0. Otherwise
                            // the score is the mean of four, e.g. (0.96+0.95+0.92+0.93)/4 = 0.94.
                            if (imgR.matchRate < match.require || imgG.matchRate < match.require || imgB.matchRate < match.require)
                            {
                                check = 0;
                            }
                            else
                            {
                                check = (check + imgR.matchRate + imgG.matchRate + imgB.matchRate) / 4;
                            }
                            match.matchRate = check;
                        } catch (System.Exception) {
                            // A missing channel template leaves a null reference and ends up here;
                            // in that case matchRate keeps the quarter value set above.
                            check = 0;// 상정외이므로 match=0으로
                        }
                        break;
                    default:
                        break;
                }
            }
            return check;
        }

        /// <summary>
        /// Expects the list sorted by priority and evaluates it one priority group at a time. Once
        /// a group has produced a winner, later groups are not evaluated, e.g. with priorities [1,
        /// 1, 2], a 0.98 winner in group 1 stops the loop before the priority-2 template.
        /// Priority-0 templates are still evaluated, which sets their rate, but they can never be
        /// chosen. Returns null when nothing qualifies.
        /// </summary>
        public MatchImage rating(List<MatchImage> list)
        {
            double check = 0;
            MatchImage target = null;// 最終的に採用するやつ
            int topPrior = -1;
            for (int i = 0; i < list.Count(); i++)
            {
                double val = 0;
                MatchImage match = list[i];
                if (match.priority != topPrior)
                {
                    if (check != 0)
                    {
                        break;
                    }
                    topPrior = match.priority;
                }
                val = this.eval(match);
                if (match.priority != 0)
                {
                    double require = (match.require == 0)? MatchImage.REQUIRE_RATE : match.require;
                    // The test is strictly greater, unlike IsMatched, so a score exactly equal to
                    // require is not taken; among passing candidates the highest score wins.
                    if (val > require && val > check)
                    {
                        check = val;
                        target = match;
                    }
                }
            }
            return target;
        }


        
        /// <summary>
        /// Disposes every template in both maps and empties them; matchResult only refers to these
        /// same objects.
        /// </summary>
        public void Dispose()
        {
            foreach(int key in imageSet.Keys)
            {
                imageSet[key].Dispose();
            }
            this.imageSet.Clear();
            foreach(string key in extraImageSet.Keys)
            {
                extraImageSet[key].Dispose();
            }
            this.extraImageSet.Clear();
        }



    }
}
