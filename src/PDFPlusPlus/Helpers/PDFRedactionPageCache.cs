/*
 * Caches one PDF page's extracted text and word geometry together with the redaction state built
 * on them: words marked by line and word index, and search hits grouped by normalized term, each
 * with a color, overlay text, group and exclusion flag. GenerateExtractedTextFromWordCollection
 * builds the text on a background task, and a ManualResetEventSlim that is signaled when
 * ExtractedText is assigned lets the regex searches wait up to a minute for it. Hits come in
 * through the SetBoundForRedaction overloads and AddOrUpdateSearchResult, and every change sets a
 * dirty flag. GetRedactions and GetRedactionBounds then rebuild the redaction list from the
 * included hits and merge neighbouring rectangles before returning it. Static helpers map
 * rectangles for a rotated page, and Invalidate empties everything and resets the event so that
 * later searches wait for fresh text.
 */
using Newtonsoft.Json;
using Syncfusion.Pdf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PDFPlusPlus.Helpers
{
    internal partial class PDFRedactionPageCache
    {
        /// <summary>
        /// Timeout in milliseconds (one minute) that FindAndMarkRegex waits on _eventSlim for
        /// extracted text before giving up.
        /// </summary>
        internal const int _waitTime = 60000;
        /// <summary>
        /// Maps line index to word index to marked flag. SetWordAsMarked only ever stores true, and
        /// GetAllBounds reads the map in index order to build runs of words.
        /// </summary>
        private Dictionary<int, Dictionary<int, bool>> marked;
        /// <summary>
        /// Hits keyed by normalized term: trimmed, one pass of double spaces to single, and "- " to
        /// "-". Callers that query by term must pass that same form. Each list keeps at most one
        /// hit per bounds.
        /// </summary>
        private Dictionary<string, List<SearchResult>> searchesAndResults;
        /// <summary>
        /// Fill rectangles paired with their colors. FoundtermsToRedactions clears and rebuilds
        /// this list from the included hits whenever _redactionsmodified is set.
        /// </summary>
        private List<Tuple<RectangleF, Color>> redactions = null;
        /// <summary>
        /// Signaled whenever ExtractedText is assigned, and reset by
        /// GenerateExtractedTextFromWordCollection and Invalidate. FindAndMarkRegex blocks on it.
        /// </summary>
        private ManualResetEventSlim _eventSlim = null;

        /// <summary>
        /// Lines indexed by line index, each with a WordCollection indexed by word index. The
        /// marking and bounds methods index into it directly, so an index out of range throws.
        /// </summary>
        public TextLines DetailedTextLines;
        private string _extractedText;
        public string ExtractedText
        {
            get
            {
                return _extractedText;
            }
            set
            {
                // Any assignment, null included, releases searches that are waiting on _eventSlim.
                _extractedText = value;
                _eventSlim?.Set();
            }
        }
        public SizeF PageSize { get; set; }
        /// <summary>
        /// Together with PageSize, feeds the rotation corrections. A null value is treated as 0°.
        /// </summary>
        public PdfPageRotateAngle? PageRotation { get; set; }
        /// <summary>
        /// Makes GetAllBounds correct its runs with GetCorrectedPdfiumBounds instead of
        /// GetCorrectedBounds.
        /// </summary>
        public bool IsPdfiumExtracted { get; set; }
        public ManualResetEventSlim ExtractJobEventSlim { get; set; }
        /// <summary>
        /// Starts true so that the first GetRedactions or GetRedactionBounds call builds the list.
        /// </summary>
        private bool _redactionsmodified = true;
        public PDFRedactionPageCache()
        {
            searchesAndResults = new Dictionary<string, List<SearchResult>>();
            marked = new Dictionary<int, Dictionary<int, bool>>();
            redactions = new List<Tuple<RectangleF, Color>>();
            _eventSlim = new ManualResetEventSlim();
        }

        /// <summary>
        /// Joins each line's word texts with single spaces and joins the lines with "\r\n". For
        /// example, lines ["a","b"] and ["c"] give "a b\r\nc". Because the method is async void,
        /// callers cannot await it; completion shows only through the event set by the
        /// ExtractedText setter.
        /// </summary>
        internal async void GenerateExtractedTextFromWordCollection()
        {
            string newT = string.Empty;
            // Reset comes before the work starts, so a search begun meanwhile waits for the new
            // text instead of reading the old one.
            _eventSlim.Reset();
            await Task.Run(() =>
            {
                newT = DetailedTextLines.Aggregate("", (l, line) =>
                  {
                      if (l.Length > 0) l += "\r\n";
                      l += line.WordCollection.Aggregate("", (w, word) =>
                      {
                          if (w.Length > 0) w += " ";
                          w += word.Text;
                          return w;
                      });
                      return l;
                  });
            });
            ExtractedText = newT;
            _eventSlim.Set();
        }

        public void SetWordAsMarked(int lineIndex, int wordIndex)
        {
            SetWordAsMarked(lineIndex, wordIndex, Color.Black);
        }
        /// <summary>
        /// Records the mark, then adds the word's bounds and color to redactions unless an equal
        /// tuple, meaning the same rectangle and the same color, is already there. Marking the same
        /// word with another color adds a second entry.
        /// </summary>
        public void SetWordAsMarked(int lineIndex, int wordIndex, Color fillColor)
        {
            if (!marked.ContainsKey(lineIndex))
            {
                marked.Add(lineIndex, new Dictionary<int, bool>());
            }
            marked[lineIndex][wordIndex] = true;
            var tuple = new Tuple<RectangleF, Color>(DetailedTextLines[lineIndex].WordCollection[wordIndex].Bounds, fillColor);
            if (!redactions.Contains(tuple))
            {
                redactions.Add(tuple);
            }
        }

        /// <summary>
        /// Returns false for unknown line or word indexes instead of throwing.
        /// </summary>
        public bool IsWordMarked(int lineIndex, int wordIndex)
        {
            if (marked.ContainsKey(lineIndex) && marked[lineIndex].ContainsKey(wordIndex) && marked[lineIndex][wordIndex] == true)
            {
                return true;
            }
            return false;
        }

        public bool WasItMarkedIWillMarkIt(int lineIndex, int wordIndex)
        {
            return WasItMarkedIWillMarkIt(lineIndex, wordIndex, Color.Black);
        }
        /// <summary>
        /// Returns the state from before the call, so the first call for a word gives false and
        /// every later call gives true. The word ends up marked either way.
        /// </summary>
        public bool WasItMarkedIWillMarkIt(int lineIndex, int wordIndex, Color fillColor)
        {
            var result = IsWordMarked(lineIndex, wordIndex);
            SetWordAsMarked(lineIndex, wordIndex, fillColor);
            return result;
        }

        /// <summary>
        /// An empty or whitespace-only needle returns an empty list with a count of zero. Matches
        /// are not excluded by default and go into the given group.
        /// </summary>
        public List<RectangleF> FindAndMarkWords(string needle, out int matchcount, SearchResultGroups group = SearchResultGroups.Søgning)
        {
            matchcount = 0;
            if (string.IsNullOrWhiteSpace(needle))
            {
                return new List<RectangleF>();
            }

            // Spaces match any whitespace run, a hyphen may be followed by whitespace, and *
            // matches the rest of a word. For example, "doe-smi*" becomes \b(doe-\s*smi\S*)\b. All
            // other characters are escaped, so they match as typed.
            needle = @"\b(" + Regex.Escape(needle).Replace(@"\ ", @"\s+").Replace(@"\*", @"\S*").Replace("-", @"-\s*") + @")\b";

            return FindAndMarkRegex(needle, out matchcount, false, group);
        }


        /// <summary>
        /// Runs the shared CPR pattern, passing excludeByDefault true and the Cpr group.
        /// FindAndMarkRegex overwrites matchcount.
        /// </summary>
        public List<RectangleF> FindAndMarkCPR(out int matchcount)
        {
            matchcount = 0;
            return FindAndMarkRegex(SearchRequest.cprRegex, out matchcount, true, SearchResultGroups.Cpr);
        }

        public List<RectangleF> FindAndMarkEmail(out int matchcount)
        {
            matchcount = 0;
            // Each dot-separated part of the domain ending must be at least 2 word characters.
            // Like CPR hits, these results start out excluded.
            return FindAndMarkRegex(SearchRequest.emailRegex, out matchcount, true, SearchResultGroups.Email);
        }

        /// <summary>
        /// Returns an empty list when the pattern is invalid. Matching ignores case, and ^ and $
        /// match at each line of the "\r\n"-joined text. matchcount counts matches, not rectangles,
        /// since each capture can add several rectangles from FindBounds, which always receives 0°
        /// rotation.
        /// </summary>
        public List<RectangleF> FindAndMarkRegex(string regexNeedle, out int matchcount, bool excludeByDefault = false, SearchResultGroups group = SearchResultGroups.Søgning)
        {
            matchcount = 0;
            // The blank-text test applies only when the wait times out. After a successful wait
            // the text is used as it stands.
            if (!regexNeedle.IsValidRegex() || (!_eventSlim.Wait(_waitTime) && string.IsNullOrWhiteSpace(ExtractedText)))
            {
                return new List<RectangleF>();
            }

            var regex = new Regex(regexNeedle, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var collection = regex.Matches(ExtractedText);
            List<RectangleF> regionsToBeBlackened = new List<RectangleF>();
            matchcount = collection.Count;
            foreach (Match m in collection)
            {
                foreach (Capture cap in m.Captures)
                {
                    regionsToBeBlackened.AddRange(FindBounds(cap, PdfPageRotateAngle.RotateAngle0, excludeByDefault, group));
                }
            }
            return regionsToBeBlackened;
        }


        internal List<RectangleF> GetAllBounds(bool correctBounds = false)
        {
            var result = new List<RectangleF>();
            int previousWord = -1;
            RectangleF current = new RectangleF();

            foreach (var line in marked.OrderBy(key => key.Key))
            {
                // Reset per line, so runs never span lines.
                previousWord = -1;
                foreach (var word in line.Value.OrderBy(key => key.Key))
                {
                    if (word.Value)
                    {
                        if (previousWord == -1)
                        {
                            current = new RectangleF(DetailedTextLines[line.Key].WordCollection[word.Key].Bounds.Location, DetailedTextLines[line.Key].WordCollection[word.Key].Bounds.Size);
                        }
                        else if (word.Key - previousWord <= 1)
                        {
                            current = RectangleF.Union(current, DetailedTextLines[line.Key].WordCollection[word.Key].Bounds);
                        }
                        else
                        {
                            // A gap of two or more closes the current run and starts a new one at
                            // this word.
                            result.Add(correctBounds ? Corrected(current) : current);
                            current = new RectangleF(DetailedTextLines[line.Key].WordCollection[word.Key].Bounds.Location, DetailedTextLines[line.Key].WordCollection[word.Key].Bounds.Size);
                        }
                        previousWord = word.Key;
                    }
                }
                // Only lines with at least one true mark add their final run.
                if (previousWord > -1)
                {
                    if (correctBounds)
                    {
                        // The rotation correction is applied to every rectangle added, the one at
                        // the end of a line as well as those closed by a gap.
                        current = Corrected(current);
                    }
                    result.Add(current);
                }
            }
            return result;

            // Local function used at both add sites. A null PageRotation counts as 0°.
            RectangleF Corrected(RectangleF bounds) => IsPdfiumExtracted
                   ? GetCorrectedPdfiumBounds(bounds, this.PageSize, this.PageRotation ?? PdfPageRotateAngle.RotateAngle0)
                   : GetCorrectedBounds(bounds, this.PageSize, this.PageRotation ?? PdfPageRotateAngle.RotateAngle0);
        }

        /// <summary>
        /// Returns every stored term in its normalized form, excluded terms included, in dictionary
        /// enumeration order.
        /// </summary>
        public List<string> GetFoundTerms()
        {
            var result = new List<string>();
            foreach (var item in searchesAndResults)
            {
                result.Add(item.Key);
            }
            return result;
        }
        /// <summary>
        /// Counts the stored hits, that is the distinct bounds, for the exact normalized term. An
        /// unknown term gives 0.
        /// </summary>
        public int GetOccurrencesOfTerm(string term)
        {
            if (searchesAndResults.ContainsKey(term))
            {
                return searchesAndResults[term].Count;
            }
            return 0;
        }
        /// <summary>
        /// Reads only the first hit's flag. The two setters below give all hits of a term the same
        /// value. An unknown term counts as excluded.
        /// </summary>
        public bool GetIsTermExcluded(string term)
        {
            if (searchesAndResults.ContainsKey(term))
            {
                foreach (var search in searchesAndResults[term])
                {
                    return search.ExcludeFromRedaction;
                }
            }
            return true;
        }
        /// <summary>
        /// Sets the flag on every hit of the term and marks the redactions for rebuild. An unknown
        /// term changes nothing, not even the rebuild flag.
        /// </summary>
        public void ExcludeTermFromRedaction(string term, bool exclude = true)
        {
            if (searchesAndResults.ContainsKey(term))
            {
                foreach (var search in searchesAndResults[term])
                {
                    search.ExcludeFromRedaction = exclude;
                }
                _redactionsmodified = true;
            }
        }

        /// <summary>
        /// Same as ExcludeTermFromRedaction with the argument inverted, so
        /// IncludeTermInRedaction(t, false) excludes the term.
        /// </summary>
        public void IncludeTermInRedaction(string term, bool include = true)
        {
            if (searchesAndResults.ContainsKey(term))
            {
                foreach (var search in searchesAndResults[term])
                {
                    search.ExcludeFromRedaction = !include;
                }
                _redactionsmodified = true;
            }
        }

        /// <summary>
        /// Returns the first hit's group, or Søgning when the term is unknown.
        /// </summary>
        public SearchResultGroups GetGroup(string term)
        {
            if (searchesAndResults.ContainsKey(term))
            {
                foreach (var search in searchesAndResults[term])
                {
                    return search.Group;
                }
            }
            return SearchResultGroups.Søgning;
        }
        /// <summary>
        /// Returns the first hit's overlay string, or an empty string when the term is unknown.
        /// </summary>
        public string GetTermsOverlayString(string term)
        {
            if (searchesAndResults.ContainsKey(term))
            {
                foreach (var search in searchesAndResults[term])
                {
                    return search.OverlayString;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Rebuilds only when a change has been flagged since the last build. The Clear removes
        /// every entry, those added by SetWordAsMarked included, and only the Bounds and
        /// OverlayColor of included hits are copied back before FixRedactions sorts and merges
        /// them.
        /// </summary>
        private void FoundtermsToRedactions()
        {
            if (!_redactionsmodified)
            {
                return; //do not recalculate if no new data is available
            }
            if (redactions == null)
            {
                redactions = new List<Tuple<RectangleF, Color>>();
            }
            redactions.Clear();
            foreach (var item in searchesAndResults)
            {
                foreach (var term in item.Value)
                {
                    if (!term.ExcludeFromRedaction)
                    {
                        var tuple = new Tuple<RectangleF, Color>(term.Bounds, term.OverlayColor);
                        redactions.Add(tuple);
                    }
                }
            }
            FixRedactions();
            // The flag is cleared after merging, so repeated calls reuse the merged list until the
            // next change.
            _redactionsmodified = false;
        }

        /// <summary>
        /// Returns only the rectangles of the rebuilt, merged list, in its sorted order and without
        /// colors.
        /// </summary>
        public List<RectangleF> GetRedactionBounds(bool correctBounds = false)
        {
            FoundtermsToRedactions();
            var result = new List<RectangleF>();
            for (int i = 0; i < redactions.Count; i++)
            {
                result.Add(redactions[i].Item1);
            }
            return result;
        }
        /// <summary>
        /// Returns a new list holding the same tuples, so callers can add or remove entries without
        /// changing the cache.
        /// </summary>
        public List<Tuple<RectangleF, Color>> GetRedactions(bool correctBounds = false)
        {
            FoundtermsToRedactions();
            return new List<Tuple<RectangleF, Color>>(redactions);
        }

        /// <summary>
        /// With onlyIncluded false, every stored hit is returned. The list is new, but the
        /// SearchResult objects are the cache's own, so changes made to them reach the cache,
        /// though they do not flag the redactions for rebuild.
        /// </summary>
        public List<SearchResult> GetSearchResults(bool onlyIncluded = true)
        {
            var result = new List<SearchResult>();
            foreach (var item in searchesAndResults)
            {
                foreach (var term in item.Value)
                {
                    if (!onlyIncluded || !term.ExcludeFromRedaction)
                    {
                        result.Add(term);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// With pdfiumbound, the bounds are first mapped through GetCorrectedPdfiumBounds for
        /// PageRotation; otherwise they are stored as given. A hit whose bounds equal an existing
        /// one for the same term is dropped and the old color and flags are kept, but the rebuild
        /// flag is still set.
        /// </summary>
        public void SetBoundForRedaction(string foundTerm, RectangleF bounds, Color fillColor,
                                         bool pdfiumbound = false,
                                         bool excludeByDefault = false,
                                         SearchResultGroups group = SearchResultGroups.Søgning)
        {
            var correctedB = pdfiumbound
                           ? GetCorrectedPdfiumBounds(bounds, this.PageSize, this.PageRotation ?? PdfPageRotateAngle.RotateAngle0)
                           : bounds;
            var searchResult = new SearchResult()
            {
                Bounds = correctedB,
                OverlayColor = fillColor,
                ExcludeFromRedaction = excludeByDefault,
                Group = group
            };
            // " doe-  smith " trims to "doe-  smith", then becomes "doe- smith" and then
            // "doe-smith". Three spaces in a row become two, since Replace makes a single pass.
            foundTerm = foundTerm.Trim().Replace("  ", " ").Replace("- ", "-");
            if (!searchesAndResults.ContainsKey(foundTerm))
            {
                searchesAndResults.Add(foundTerm, new List<SearchResult>());
            }
            // Equality is exact RectangleF equality, so bounds that differ by any rounding step
            // count as a new hit.
            if (!searchesAndResults[foundTerm].Any(term => term.Bounds == correctedB))
            {
                searchesAndResults[foundTerm].Add(searchResult);
            }
            _redactionsmodified = true;
        }
        /// <summary>
        /// Like the overload above but without rotation correction. Color, overlay string,
        /// exclusion and group come from the request, and request values left unset default to
        /// black, included and Søgning.
        /// </summary>
        public void SetBoundForRedaction(string foundTerm, RectangleF bounds, SearchRequest searchRequest)
        {
            var correctedB = bounds;
            var searchResult = new SearchResult()
            {
                Bounds = correctedB,
                OverlayColor = searchRequest.OverlayColor ?? Color.Black,
                OverlayString = searchRequest.OverlayString,
                ExcludeFromRedaction = searchRequest.ExcludeByDefault ?? false,
                Group = searchRequest.DefaultResultGroup ?? SearchResultGroups.Søgning
            };
            foundTerm = foundTerm.Trim().Replace("  ", " ").Replace("- ", "-");
            if (!searchesAndResults.ContainsKey(foundTerm))
            {
                searchesAndResults.Add(foundTerm, new List<SearchResult>());
            }
            if (!searchesAndResults[foundTerm].Any(term => term.Bounds == correctedB))
            {
                searchesAndResults[foundTerm].Add(searchResult);
            }
            _redactionsmodified = true;
        }

        /// <summary>
        /// Stores only BoundsRect. Unlike the other overloads, a hit whose rectangle equals an
        /// existing one per RectExtension.IsEqual overwrites that hit's settings from the request
        /// instead of being dropped.
        /// </summary>
        public void SetBoundForRedaction(string foundTerm, pdftron.PDF.Rect bounds, SearchRequest searchRequest)
        {
            var searchResult = new SearchResult()
            {
                BoundsRect = bounds,
                OverlayColor = searchRequest.OverlayColor ?? Color.Black,
                OverlayString = searchRequest.OverlayString,
                ExcludeFromRedaction = searchRequest.ExcludeByDefault ?? false,
                Group = searchRequest.DefaultResultGroup ?? SearchResultGroups.Søgning
            };
            foundTerm = foundTerm.Trim().Replace("  ", " ").Replace("- ", "-");
            if (!searchesAndResults.ContainsKey(foundTerm))
            {
                searchesAndResults.Add(foundTerm, new List<SearchResult>());
            }
            if (!searchesAndResults[foundTerm].Any(term => RectExtension.IsEqual(term.BoundsRect, bounds)))
            {
                searchesAndResults[foundTerm].Add(searchResult);
            }
            else
            {
                var result = searchesAndResults[foundTerm].FindAll(term => RectExtension.IsEqual(term.BoundsRect, bounds));
                foreach (var searchterm in result)
                {
                    searchterm.ExcludeFromRedaction = searchRequest.ExcludeByDefault ?? false;
                    searchterm.OverlayColor = searchRequest.OverlayColor ?? Color.Black;
                    searchterm.OverlayString = searchRequest.OverlayString;
                    searchterm.Group = searchRequest.DefaultResultGroup ?? SearchResultGroups.Søgning;
                }
            }
            _redactionsmodified = true;
        }

        /// <summary>
        /// A null TermResult is treated as an empty term, and the normalized term is written back
        /// onto the object. A new hit is stored as the object itself, so the cache and the caller
        /// share it. If a hit with an equal BoundsRect exists and BoundsRect is not null, that
        /// hit's settings are copied from searchResult instead.
        /// </summary>
        public void AddOrUpdateSearchResult(SearchResult searchResult)
        {
            if (searchResult == null)
            {
                throw new ArgumentNullException(nameof(searchResult));
            }
            var foundTerm = searchResult.TermResult ?? ""; 
            foundTerm = foundTerm.Trim().Replace("  ", " ").Replace("- ", "-");
            searchResult.TermResult = foundTerm;
            if (!searchesAndResults.ContainsKey(foundTerm))
            {
                searchesAndResults.Add(foundTerm, new List<SearchResult>());
            }
            if (searchesAndResults.ContainsKey(foundTerm) && !searchesAndResults[foundTerm].Any(term => RectExtension.IsEqual(term.BoundsRect, searchResult.BoundsRect)))
            {
                searchesAndResults[foundTerm].Add(searchResult);
            }
            else if (searchResult.BoundsRect != null)
            {
                var result = searchesAndResults[foundTerm].FindAll(term => RectExtension.IsEqual(term.BoundsRect, searchResult.BoundsRect));
                foreach (var searchterm in result)
                {
                    searchterm.ExcludeFromRedaction = searchResult.ExcludeFromRedaction;
                    searchterm.OverlayColor = searchResult.OverlayColor;
                    searchterm.OverlayString = searchResult.OverlayString;
                    searchterm.Group = searchResult.Group;
                }
            }
            _redactionsmodified = true;
        }

        /// <summary>
        /// Sorts with RedactionTupleComparer, then walks adjacent pairs from the end and merges
        /// rectangles that lie on about the same line and touch or nearly touch.
        /// </summary>
        public void FixRedactions()
        {
            var comparer = new RedactionTupleComparer(false);
            redactions.Sort(comparer);
            for (int i = redactions.Count - 1; i > 0; i--) // going back like this because we will be removing items
            {
                // A pair counts as one line when the tops or the bottoms differ by less than 3
                // units. It counts as close when the later rectangle's left edge lies less than 5
                // units past the earlier one's right edge, overlaps included.
                if (Math.Abs(redactions[i].Item1.Top - redactions[i - 1].Item1.Top) < 3 ||
                    Math.Abs(redactions[i].Item1.Bottom - redactions[i - 1].Item1.Bottom) < 3)
                {
                    if (redactions[i].Item1.Left - redactions[i - 1].Item1.Right < 5)
                    {
                        // The later rectangle is dropped when it lies wholly inside the earlier
                        // one.
                        if (RectangleF.Intersect(redactions[i].Item1, redactions[i - 1].Item1) == redactions[i].Item1)
                        {
                            redactions.RemoveAt(i);
                        }
                        else
                        {
                            RectangleF boundsunion;
                            // When both edges align, the earlier entry becomes the union with its
                            // own color and the later one is removed. The merged rectangle is then
                            // compared with the one before it, so a chain collapses into one.
                            if (Math.Abs(redactions[i].Item1.Top - redactions[i - 1].Item1.Top) < 3 &&
                                Math.Abs(redactions[i].Item1.Bottom - redactions[i - 1].Item1.Bottom) < 3)
                            {
                                boundsunion = RectangleF.Union(redactions[i - 1].Item1, redactions[i].Item1);
                                redactions[i - 1] = new Tuple<RectangleF, Color>(boundsunion, redactions[i - 1].Item2);
                                redactions.RemoveAt(i);

                            }
                            else
                            {
                                // When only one edge aligns, the later rectangle's left edge is
                                // moved to the earlier one's right edge. Right 100 and Left 103
                                // give offset 3, X 100 and Width plus 3. Right 105 and Left 103
                                // give offset -2, X 105 and Width minus 2.
                                var offset = redactions[i].Item1.Left - redactions[i - 1].Item1.Right;
                                boundsunion = new RectangleF(redactions[i].Item1.Location, redactions[i].Item1.Size);
                                boundsunion.X -= offset;
                                boundsunion.Width += offset;
                                redactions[i] = new Tuple<RectangleF, Color>(boundsunion, redactions[i].Item2);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a rectangle for the page rotation and swaps width and height at 90° and 270°. For
        /// page size 600×800 and bounds (10, 20, 30, 40), 90° gives (740, 10, 40, 30), 270° gives
        /// (20, 560, 40, 30) and 180° gives (560, 740, 30, 40). Any other angle returns an
        /// unchanged copy.
        /// </summary>
        internal static RectangleF GetCorrectedBounds(RectangleF bounds, SizeF pagesize, PdfPageRotateAngle rotationAngle = PdfPageRotateAngle.RotateAngle0)
        {
            var r = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            if (rotationAngle == PdfPageRotateAngle.RotateAngle90)
            {
                r.X = pagesize.Height - (bounds.Y + bounds.Height);
                r.Y = bounds.X;
                r.Width = bounds.Height;
                r.Height = bounds.Width;
            }
            else if (rotationAngle == PdfPageRotateAngle.RotateAngle270)
            {
                r.Y = pagesize.Width - (bounds.X + bounds.Width);
                r.X = bounds.Y;
                r.Width = bounds.Height;
                r.Height = bounds.Width;
            }
            else if (rotationAngle == PdfPageRotateAngle.RotateAngle180)
            {
                r.X = pagesize.Width - (bounds.X + bounds.Width);
                r.Y = pagesize.Height - (bounds.Y + bounds.Height);
                r.Width = bounds.Width;
                r.Height = bounds.Height;
            }
            return r;
        }

        /// <summary>
        /// Differs from GetCorrectedBounds at 90° and 270°. With the same bounds (10, 20, 30, 40)
        /// on a 600×800 page, 90° moves only the location, to (20, 790), and keeps the size 30×40,
        /// while 270° gives (540, 10) with the size swapped to 40×30.
        /// </summary>
        internal static RectangleF GetCorrectedPdfiumBounds(RectangleF bounds, SizeF pagesize, PdfPageRotateAngle rotationAngle = PdfPageRotateAngle.RotateAngle0)
        {
            var r = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            if (rotationAngle == PdfPageRotateAngle.RotateAngle90)
            {
                r.Location = new PointF(bounds.Y,
                                        pagesize.Height - bounds.X);
            }
            else if (rotationAngle == PdfPageRotateAngle.RotateAngle180)
            {
                // At 180° both axes are mirrored and the size is kept.
                r.Location = new PointF(pagesize.Width - bounds.X - bounds.Width,
                                        pagesize.Height - bounds.Y - bounds.Height);
            }
            else if (rotationAngle == PdfPageRotateAngle.RotateAngle270)
            {
                r.Location = new PointF(pagesize.Width - bounds.Y - bounds.Height,
                                        bounds.X);
                r.Size = new SizeF(bounds.Height, bounds.Width);
            }
            return r;
        }

        public void Invalidate()
        {
            // The setter signals the event, so the Reset at the end must stay last; otherwise
            // waiting searches would run on null text.
            this.ExtractedText = null;
            this.DetailedTextLines?.Clear();
            foreach (var item in marked)
            {
                item.Value.Clear();
            }
            marked?.Clear();
            foreach (var item in searchesAndResults)
            {
                item.Value.Clear();
            }
            searchesAndResults.Clear();
            // The redactions are rebuilt from the now empty results at the next GetRedactions.
            _redactionsmodified = true;
            // From here on, FindAndMarkRegex waits up to _waitTime until ExtractedText is assigned
            // again.
            _eventSlim?.Reset();
        }

        /// <summary>
        /// Alias for Invalidate; nothing else is released.
        /// </summary>
        public void Clear()
        {
            Invalidate();
        }

        /// <summary>
        /// Shows the placeholder until text is assigned, and again after Invalidate.
        /// </summary>
        public override string ToString()
        {
            return this.ExtractedText ?? "<still empty>";
        }
    }
}
