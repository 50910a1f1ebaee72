/*
 * Extension methods that find text in a PDFTron document, mark the matches as square annotations,
 * read marked annotations back, and burn the chosen areas in as redactions. Search fills a
 * SearchResults collection with one result per quad of each hit. UpdateSearchResultMarking draws a
 * Square for each result and stores the serialized result in its custom data; AsSearchResult and
 * ConvertAnnotations2SearchResults turn such squares, dark highlights and redaction annotations
 * back into results. Redact then applies every result not excluded. Marking updates go through one
 * static MultiThreadQueue shared by all documents, and each PDFTron call that touches the document
 * runs inside doc.Lock or doc.LockRead.
 */
using EasyPDF;
using EasyPDF.Helpers;
using pdftron;
using pdftron.PDF;
using pdftron.PDF.Annots;
using pdftron.SDF;
using Newtonsoft.Json;
using Sentry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThreadState = System.Threading.ThreadState;

namespace PDFPlusPlus.Helpers
{

	/// <summary>
	/// Progress snapshot; Percentage_float is Current divided by the span, e.g. Minimum 0, Maximum
	/// 40, Current 10 gives 0.25 and Percentage 25.
	/// </summary>
	public class GenericProgressEventArgs : EventArgs
	{
		public bool IsSuccessful { get; set; }
		public TimeSpan ElapsedTime { get; set; }
		public int Minimum { get; set; }
		public int Maximum { get; set; }
		public int Current { get; set; }
		/// <summary>
		/// The cast truncates, so 0.999 reports 99, not 100.
		/// </summary>
		public int Percentage { get { return (int)(Percentage_float * 100); } }
		public float Percentage_float
		{
			get
			{
				try
				{
					// A zero span, as when a search covers no pages, yields 0 instead of dividing
					// by zero.
					if (Maximum - Minimum == 0) return 0;
					// Current is not offset by Minimum; every caller shown passes Minimum 0, where
					// this makes no difference.
					return (float)this.Current / (float)(Maximum - Minimum);
				}
				catch { return 0; }
			}
		}
	}
	public class CompletedEventArgs : EventArgs
	{
		public bool IsSuccessful { get; set; }
		public TimeSpan ElapsedTime { get; set; }
	}
	static class PDFTronExtensions
	{
		/// <summary>
		/// One queue for the whole process, whichever document or file asks for it;
		/// GetNewMultiThreadQueue replaces it.
		/// </summary>
		internal static MultiThreadQueue threadQueue;

		/// <summary>
		/// Runs every request in parallel, each with its own TextSearch, and adds one result per
		/// quad of each match to searchResults. Returns at once on a null or empty request list or
		/// null results. An exception that escapes the parallel loop is reported and swallowed, and
		/// results added before it stay in the collection.
		/// </summary>
		internal static void Search(this PDFDoc doc, List<SearchRequest> searchRequests, SearchResults searchResults, System.EventHandler<GenericProgressEventArgs> SearchProgress = null, CancellationToken? cancelToken = null)
		{
			if (searchRequests == null || searchRequests.Count == 0 || searchResults == null) return;

			try
			{
				int completedPages = 0;
				int totalPages = 0;

				Parallel.ForEach(searchRequests, (searchRequest, loopstate) =>
				{
					// Break only stops new requests from starting; requests already running see
					// the token inside their page loop.
					if (cancelToken != null && cancelToken.Value.IsCancellationRequested) { loopstate.Break(); return; }

					string needle = searchRequest.Needle;
					// The defaults are written back onto the request object itself, so the caller
					// sees them filled in afterwards.
					searchRequest.DefaultResultGroup ??= SearchResultGroups.Søgning;
					searchRequest.ExcludeByDefault ??= false;
					searchRequest.OverlayColor ??= Color.Black;

					using (TextSearch ts = new TextSearch())
					{
						string result_str = "", ambient_str = "";
						Highlights hlts = new Highlights();
						TextSearch.ResultCode status;
						// e_page_stop makes Run return e_page at each page end, which drives
						// progress; e_ambient_string fills ambient_str with the text around a
						// match.
						int mode = (int)(TextSearch.Mode.e_highlight | TextSearch.Mode.e_page_stop | TextSearch.Mode.e_ambient_string);

						if (searchRequest.RegExSearch.GetValueOrDefault())
							mode |= (int)TextSearch.Mode.e_reg_expression;
						if (searchRequest.WholeWord.GetValueOrDefault())
							mode |= (int)TextSearch.Mode.e_whole_word;
						if (searchRequest.CaseSensitive.GetValueOrDefault())
							mode |= (int)TextSearch.Mode.e_case_sensitive;

						// The read lock is released even when Begin or Run throws, for example on
						// an invalid regular expression.
						doc.LockRead();
						try
						{
							// Without StartPage or EndPage the search covers page 1 through the
							// last page.
							ts.Begin(doc, needle, mode, searchRequest.StartPage.GetValueOrDefault(1), searchRequest.EndPage ?? doc.GetPageCount());
						}
						finally
						{
							doc.UnlockRead();
						}
						// The total adds up across all parallel requests, e.g. two requests over a
						// 10-page document give 20, so Maximum may still grow while progress
						// events are raised.
						Interlocked.Add(ref totalPages, (searchRequest.EndPage ?? doc.GetPageCount()) - searchRequest.StartPage.GetValueOrDefault(1) + 1);

						int p = searchRequest.StartPage.GetValueOrDefault();
						while (true)
						{
							// Returning leaves only this request's lambda; other requests keep
							// running.
							if (cancelToken != null && cancelToken.Value.IsCancellationRequested)
								return;

							doc.LockRead();
							try
							{
								// A fresh Highlights per Run keeps the quads of one match apart
								// from the previous one.
								hlts = new Highlights();
								status = ts.Run(ref p, ref result_str, ref ambient_str, hlts);
							}
							finally
							{
								doc.UnlockRead();
							}

							if (status == TextSearch.ResultCode.e_found)
							{
								hlts.Begin(doc);
								while (hlts.HasNext())
								{
									int pg_num = hlts.GetCurrentPageNumber();
									double[] quadpts = hlts.GetCurrentQuads();

									// Each quad is eight doubles, four x,y corners; the box takes
									// min and max of them, e.g. 10,20 50,20 50,32 10,32 gives
									// Rect(10,20,50,32).
									int quadcount = quadpts.Length / 8;
									for (int i = 0; i < quadcount; i++)
									{
										int ind = 8 * i;
										double left = Math.Min(Math.Min(Math.Min(quadpts[ind], quadpts[ind + 2]), quadpts[ind + 4]), quadpts[ind + 6]);
										double right = Math.Max(Math.Max(Math.Max(quadpts[ind], quadpts[ind + 2]), quadpts[ind + 4]), quadpts[ind + 6]);
										double bottom = Math.Min(Math.Min(Math.Min(quadpts[ind + 1], quadpts[ind + 3]), quadpts[ind + 5]), quadpts[ind + 7]);
										double top = Math.Max(Math.Max(Math.Max(quadpts[ind + 1], quadpts[ind + 3]), quadpts[ind + 5]), quadpts[ind + 7]);
										Rect box = new Rect(left, bottom, right, top);

										// OverlayString goes only on the first quad of each
										// highlight entry, so text split over several lines shows
										// it once.
										SearchResult searchResult = new()
										{
											AmbientString = ambient_str,
											TermResult = result_str,
											BoundsRect = box,
											Page = pg_num,
											ExcludeFromRedaction = searchRequest.ExcludeByDefault.GetValueOrDefault(),
											Group = searchRequest.DefaultResultGroup.GetValueOrDefault(SearchResultGroups.Søgning),
											OverlayColor = searchRequest.OverlayColor ?? Color.Black,
											OverlayString = i == 0 ? searchRequest.OverlayString : ""
										};

										// Requests run in parallel and share this collection,
										// hence the lock.
										lock (searchResults)
											searchResults.AddOrUpdateSearchResult(searchResult);
									}
									hlts.Next();
								}
							}
							else if (status == TextSearch.ResultCode.e_page)
							{
								// Current comes from one counter shared by all requests, so it
								// climbs across requests rather than restarting per request.
								SearchProgress?.Invoke(doc, new GenericProgressEventArgs() { Current = Interlocked.Increment(ref completedPages), Minimum = 0, Maximum = totalPages });
							}
							else if (status == TextSearch.ResultCode.e_done)
							{
								break;
							}
						}
					}
				});
				// The final event reports full completion once every request has finished or
				// stopped.
				SearchProgress?.Invoke(doc, new GenericProgressEventArgs() { Current = totalPages, Minimum = 0, Maximum = totalPages });

			}
			catch (Exception ex)
			{
				CommunicationService.submitErrorReport(ex);
			}
		}

		/// <summary>
		/// The receiver is not used; both overloads return the shared static queue, creating it on
		/// the first call.
		/// </summary>
		internal static MultiThreadQueue GetMultiThreadQueue(this PDFDoc doc)
		{
			if (threadQueue == null)
			{
				threadQueue = new MultiThreadQueue(4, ThreadPriority.Normal);
			}
			return threadQueue;
		}
		internal static MultiThreadQueue GetMultiThreadQueue(this PDFtronFile pdftronFile)
		{
			if (threadQueue == null)
			{
				threadQueue = new MultiThreadQueue(4, ThreadPriority.Normal);
			}
			return threadQueue;
		}

		/// <summary>
		/// The old queue is marked complete for adding before being replaced, so enqueue calls that
		/// still check it return at once.
		/// </summary>
		internal static MultiThreadQueue GetNewMultiThreadQueue(this PDFDoc doc)
		{
			threadQueue?.CompleteAdding();
			threadQueue = new MultiThreadQueue(4, ThreadPriority.Normal);
			return threadQueue;
		}
		internal static MultiThreadQueue GetNewMultiThreadQueue(this PDFtronFile pdftronFile)
		{
			threadQueue?.CompleteAdding();
			threadQueue = new MultiThreadQueue(4, ThreadPriority.Normal);
			return threadQueue;
		}

		/// <summary>
		/// When the queue no longer accepts work, an already-set event is returned so a caller
		/// waiting on it does not block.
		/// </summary>
		internal static ManualResetEventSlim EnqueueUpdateSearchResultMarking(this PDFDoc doc, SearchResult searchResult, List<Tuple<int, Annot>> updatedAnnotations = null)
		{
			if (GetMultiThreadQueue(doc).IsAddingCompleted)
				return new ManualResetEventSlim(true);

			Action act = new(() =>
			{
				UpdateSearchResultMarking(doc, searchResult, updatedAnnotations);
			});
			// Uses the field that GetMultiThreadQueue just made sure is set.
			return threadQueue.EnqueueWithSlimEvent(act);
		}

		/// <summary>
		/// Same as the PDFDoc overload, but the document is fetched from the view when the action
		/// runs; afterwards the oldest entry of updatedAnnotations is dropped under the same lock
		/// used for adding.
		/// </summary>
		internal static ManualResetEventSlim EnqueueUpdateSearchResultMarking(this PDFViewWPF pdfViewWPF, SearchResult searchResult, List<Tuple<int, Annot>> updatedAnnotations = null)
		{
			if (GetMultiThreadQueue(pdfViewWPF.GetDoc()).IsAddingCompleted)
				return new ManualResetEventSlim(true);

			Action act = new(() =>
			{
				UpdateSearchResultMarking(pdfViewWPF.GetDoc(), searchResult, updatedAnnotations);

				if (updatedAnnotations != null)
				{
					lock (updatedAnnotations)
					{
						if (updatedAnnotations.Count > 0)
						{
							updatedAnnotations.RemoveAt(0);
						}
					}
				}
			});
			return threadQueue.EnqueueWithSlimEvent(act);
		}

		/// <summary>
		/// Creates a new list for the caller, then fills it as the overload below does.
		/// </summary>
		internal static void UpdateSearchResultsMarkings(this PDFDoc doc, SearchResults searchResults, out List<Tuple<int, Annot>> updatedAnnotations)
		{
			updatedAnnotations = new List<Tuple<int, Annot>>();
			doc.UpdateSearchResultsMarkings(searchResults, updatedAnnotations);
		}
		/// <summary>
		/// Updates results one after another on the calling thread.
		/// </summary>
		internal static void UpdateSearchResultsMarkings(this PDFDoc doc, SearchResults searchResults, List<Tuple<int, Annot>> updatedAnnotations)
		{
			foreach (var searchResult in searchResults)
				UpdateSearchResultMarking(doc, searchResult, updatedAnnotations);
		}
		/// <summary>
		/// An excluded result loses its square: the annotation is removed from its page and the
		/// reference cleared. A kept result with no square gets a new one. A kept result that
		/// already has a square is left alone, so calling this again on the same result does
		/// nothing.
		/// </summary>
		internal static void UpdateSearchResultMarking(this PDFDoc doc, SearchResult searchResult, List<Tuple<int, Annot>> updatedAnnotations = null)
		{
			if (searchResult.ExcludeFromRedaction)
			{
				if (searchResult.Annot != null)
				{
					if (updatedAnnotations != null)
					{
						lock (updatedAnnotations)
						{
							// The entry is recorded before removal, so it is present even if
							// removal fails.
							updatedAnnotations.Add(new Tuple<int, Annot>(searchResult.Page, searchResult.Annot));
						}
					}
					try
					{
						doc.Lock();
						Page page = doc.GetPage(searchResult.Page);
						page.AnnotRemove(searchResult.Annot);
					}
					catch (Exception ex)
					{
						if (SentrySdk.IsEnabled)
						{
							SentrySdk.CaptureException(ex, scope =>
							{
								scope.Contexts["character"] = new { SearchResult = searchResult, searchResult.Page, searchResult.BoundsRect, searchResult.OverlayString };
							});
						}
						else
						{
							CommunicationService.submitErrorReport(ex);
						}
					}
					finally
					{
						doc.Unlock();
					}
					// The reference is cleared whether or not AnnotRemove succeeded.
					searchResult.Annot = null;
				}
				return;
			}
			if (searchResult.Annot != null)
				return;


			// Builds a separate Rect from the four coordinates of BoundsRect.
			Rect annotRect = new Rect(searchResult.BoundsRect.x1, searchResult.BoundsRect.y1, searchResult.BoundsRect.x2, searchResult.BoundsRect.y2);

			doc.Lock();
			Square square = Square.Create(doc, annotRect);
			doc.Unlock();

			// Red border; the interior color is scaled from 0–255 to 0–1 as three RGB components,
			// e.g. Color.Black gives 0,0,0, which AsSearchResult reads back as black.
			square.SetColor(new ColorPt(1, 0, 0));
			square.SetInteriorColor(new pdftron.PDF.ColorPt(searchResult.OverlayColor.R / 255.0, searchResult.OverlayColor.G / 255.0, searchResult.OverlayColor.B / 255.0), 3);
			square.SetOpacity(0.8);

			doc.Lock();
			square.RefreshAppearance();
			doc.Unlock();

			// The result is stored as Base64 JSON under the key "srpp", null members left out;
			// SearchResultFromCustomData and AsSearchResult decode it.
			string str_json = JsonConvert.SerializeObject(searchResult, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore });
			square.SetCustomData("srpp", str_json.Base64Encode());

			try
			{
				doc.Lock();
				Page page = doc.GetPage(searchResult.Page);
				// Annot is set only after the push succeeds, so after a failure it stays null and
				// a later call creates the square again.
				page.AnnotPushBack(square);
				searchResult.Annot = square;
			}
			catch (System.Exception ex)
			{
				if (SentrySdk.IsEnabled)
				{
					SentrySdk.CaptureException(ex);
				}
				else
				{
					CommunicationService.submitErrorReport(ex);
				}
			}
			finally
			{
				doc.Unlock();
			}

			// This runs whether or not the push succeeded, so the entry may carry a null Annot.
			if (updatedAnnotations != null)
			{
				lock (updatedAnnotations)
				{
					updatedAnnotations.Add(new Tuple<int, Annot>(searchResult.Page, searchResult.Annot));
				}
			}
		}

		/// <summary>
		/// Returns null for a null annotation and an empty SearchResult when the annotation has no
		/// usable "srpp" data; strings of three or fewer characters are skipped.
		/// </summary>
		internal static SearchResult SearchResultFromCustomData(this Annot annot)
		{
			if (annot == null)
				return null;

			SearchResult searchResult = new();
			string str_json = annot.GetCustomData("srpp");
			if (!string.IsNullOrWhiteSpace(str_json) && str_json.Length > 3)
			{
				JsonConvert.PopulateObject(str_json.Base64Decode(), searchResult, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore });
			}
			return searchResult;
		}

		/// <summary>
		/// Maps one annotation to zero or more results: a square gives one, a dark highlight one
		/// per quad, a redaction one, and any other type an empty collection.
		/// </summary>
		internal static SearchResults AsSearchResult(this Annot annot, int currentpagenum)
		{
			SearchResults searchResults = new();

			Rect annotRect = annot.GetRect();
			switch (annot.GetType())
			{
				case Annot.Type.e_Square:
					Square square = new(annot);
					ColorPt interiorColor = square.GetInteriorColor();
					int interiorColor_compnum = square.GetInteriorColorCompNum();
					string str_json = annot.GetCustomData("srpp");

					// Stored data overrides these defaults, but bounds and page are then taken
					// from the annotation itself, so a moved square reports where it is now.
					SearchResult newresult = new SearchResult() { Group = SearchResultGroups.Analysered, ExcludeFromRedaction = false };
					if (!string.IsNullOrWhiteSpace(str_json) && str_json.Length > 3)
					{
						JsonConvert.PopulateObject(str_json.Base64Decode(), newresult, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore });
					}
					newresult.BoundsRect = annotRect;
					newresult.Page = currentpagenum;
					if (string.IsNullOrWhiteSpace(newresult.TermResult)) newresult.TermResult = "Firkant";
					// && binds before ||: black is RGB 0,0,0 or a four-component color with the
					// last component 1; white is RGB 1,1,1 or all four components 0. Any other
					// color keeps the value from the decoded data or SearchResult's own default.
					if (interiorColor_compnum == 3 && interiorColor.Get(0) == 0 && interiorColor.Get(1) == 0 && interiorColor.Get(2) == 0 || interiorColor_compnum == 4 && interiorColor.Get(3) == 1)
						newresult.OverlayColor = Color.Black;
					else if (interiorColor_compnum == 3 && interiorColor.Get(0) == 1 && interiorColor.Get(1) == 1 && interiorColor.Get(2) == 1 || interiorColor_compnum == 4 && interiorColor.Get(0) == 0 && interiorColor.Get(1) == 0 && interiorColor.Get(2) == 0 && interiorColor.Get(3) == 0)
						newresult.OverlayColor = Color.White;
					searchResults.Add(newresult);
					break;

				case Annot.Type.e_Highlight:
					Highlight highlight = new(annot);
					ColorPt clr = highlight.GetColorAsRGB();
					ColorPt interiorColor2 = highlight.GetInteriorColor();
					int interiorColorCompNum2 = highlight.GetInteriorColorCompNum();

					// Only highlights with a black interior or black RGB color produce results;
					// others give none and so ConvertAnnotations2SearchResults leaves them on the
					// page.
					if ((interiorColorCompNum2 == 3 && interiorColor2.Get(0) == 0 && interiorColor2.Get(1) == 0 && interiorColor2.Get(2) == 0 || interiorColorCompNum2 == 4 && interiorColor2.Get(3) == 1) || (clr.Get(0) == 0 && clr.Get(1) == 0 && clr.Get(2) == 0))
					{
						for (int i = 0; i < highlight.GetQuadPointCount(); i++)
						{
							QuadPoint quad = highlight.GetQuadPoint(i);
							// The box spans all four corners, whatever order the quad lists them in.
							double[] xs = { quad.p1.x, quad.p2.x, quad.p3.x, quad.p4.x }, ys = { quad.p1.y, quad.p2.y, quad.p3.y, quad.p4.y };
							// E.g. corners 5,10 40,10 5,22 40,22 give Rect(5,10,40,22).
							Rect boundsRect = new Rect(xs.Min(), ys.Min(), xs.Max(), ys.Max());

							searchResults.Add(new SearchResult() { BoundsRect = boundsRect, Page = currentpagenum, ExcludeFromRedaction = false, Group = SearchResultGroups.Analysered, OverlayColor = Color.Black, TermResult = "Highlight" });
						}
						// A highlight without quads falls back to the annotation's rectangle.
						if (highlight.GetQuadPointCount() == 0)
						{
							searchResults.Add(new SearchResult() { BoundsRect = annotRect, Page = currentpagenum, ExcludeFromRedaction = false, Group = SearchResultGroups.Analysered, OverlayColor = Color.Black, TermResult = "Highlight" });
						}
					}
					break;

				case Annot.Type.e_Redact:
					Redaction redaction = new Redaction(annot);

					str_json = redaction.GetCustomData("srpp");

					SearchResult newresult2 = new SearchResult() { Group = SearchResultGroups.Analysered, ExcludeFromRedaction = false };
					if (!string.IsNullOrWhiteSpace(str_json) && str_json.Length > 3)
					{
						JsonConvert.PopulateObject(str_json.Base64Decode(), newresult2, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore });
					}
					newresult2.BoundsRect = annotRect;
					newresult2.Page = currentpagenum;
					if (string.IsNullOrWhiteSpace(newresult2.TermResult)) newresult2.TermResult = "Redaction";
					// Redaction annotations always come back black, whatever their stored data
					// says.
					newresult2.OverlayColor = Color.Black;
					searchResults.Add(newresult2);
					break;

				default:
					// Not handled
					break;
			}

			return searchResults;
		}

		/// <summary>
		/// Pages are processed in parallel, handed out one by one from a single PageIterator. Each
		/// annotation that yields results is converted and then removed from its page; annotations
		/// that yield none stay.
		/// </summary>
		internal static SearchResults ConvertAnnotations2SearchResults(this PDFDoc doc, bool excludeByDefault = false, System.EventHandler<GenericProgressEventArgs> Progress = null, CancellationToken? cancelToken = null)
		{
			SearchResults searchResults = new();
			int page_num = 0;
			int pages = doc.GetPageCount();
			var pageLocker = new object();

			PageIterator itr = doc.GetPageIterator();

			Parallel.For(0, pages, (fori, loopstate) =>
			{
				if (cancelToken != null)
					if (cancelToken.Value.IsCancellationRequested)
					{
						loopstate.Break();
						return;
					}
				// This counter only feeds progress; the real page number comes from the iterator,
				// and pages can finish in any order.
				int c_page_num = Interlocked.Increment(ref page_num);
				int currentpagenum;
				Page curpage;
				// The iterator is shared by all parallel iterations, so taking and advancing it
				// happens under one lock.
				lock (pageLocker)
				{
					if (!itr.HasNext())
					{
						loopstate.Break();
						return;
					}
					curpage = itr.Current();
					currentpagenum = itr.GetPageNumber();
					itr.Next();
				}

				int numAnnots = curpage.GetNumAnnots();

				// Walking from the last index down keeps the indices of annotations not yet
				// visited valid when one is removed.
				for (int i = numAnnots - 1; i >= 0; i--)
				{
					if (cancelToken != null)
						if (cancelToken.Value.IsCancellationRequested)
							break;

					doc.LockRead();
					Annot annot = curpage.GetAnnot(i);
					doc.UnlockRead();
					if (annot.IsValid())
					{
						SearchResults searchResults4page = annot.AsSearchResult(currentpagenum);
						if (searchResults4page != null && searchResults4page.Count > 0)
						{
							lock (searchResults)
							{
								foreach (var sr in searchResults4page)
								{
									searchResults.AddOrUpdateSearchResult(sr);
								}
							}
							try
							{
								doc.Lock();
								curpage.AnnotRemove(annot);
							}
							catch (Exception ex)
							{
								if (SentrySdk.IsEnabled)
								{
									SentrySdk.CaptureException(ex);
								}
								else
								{
									CommunicationService.submitErrorReport(ex);
								}
							}
							finally
							{
								doc.Unlock();
							}

						}
					}
				}
				Progress?.Invoke(doc, new GenericProgressEventArgs() { Current = c_page_num, Minimum = 0, Maximum = pages });
			});
			return searchResults;
		}

		/// <summary>
		/// Non-excluded results are split by overlay color and redacted in two passes: white
		/// overlay with black text, then black overlay with white text. Each pass is locked and
		/// reported separately, so a failing white pass does not stop the black pass.
		/// </summary>
		internal static void Redact(this PDFDoc doc, SearchResults searchResults)
		{
			ArrayList White_list = new();
			ArrayList Black_list = new();
			foreach (var searchResult in searchResults)
			{
				if (searchResult.ExcludeFromRedaction)
					continue;
				Rect searchRect = searchResult.BoundsRect;

				// System.Drawing.Color equality also compares how a color was made, so only a
				// value equal to Color.White, not an ARGB white, goes here; every other color goes
				// to the black list.
				if (searchResult.OverlayColor == Color.White)
					White_list.Add(new pdftron.PDF.Redactor.Redaction(searchResult.Page, searchRect, false, searchResult.OverlayString));
				else
					Black_list.Add(new pdftron.PDF.Redactor.Redaction(searchResult.Page, searchRect, false, searchResult.OverlayString));

			}

			pdftron.PDF.Redactor.Appearance whites = new()
			{
				RedactedContentColor = Color.White,
				RedactionOverlay = true,
				PositiveOverlayColor = Color.White,
				UseOverlayText = true,
				TextColor = Color.Black,
				TextFont = new System.Drawing.Font("Arial", 12, FontStyle.Bold),
				VertTextAlignment = pdftron.PDF.Redactor.Alignment.e_center,
				HorizTextAlignment = pdftron.PDF.Redactor.Alignment.e_center,
				Border = false,
				ShowRedactedContentRegions = false,
			};

			try
			{
				doc.Lock();
				pdftron.PDF.Redactor.Redact(doc, White_list, whites, false, false);
			}
			catch (Exception ex)
			{
				if (SentrySdk.IsEnabled)
				{
					SentrySdk.CaptureException(ex);
				}
				else
				{
					CommunicationService.submitErrorReport(ex);
				}
			}
			finally
			{
				doc.Unlock();
			}

			pdftron.PDF.Redactor.Appearance blacks = new()
			{
				RedactedContentColor = Color.Black,
				RedactionOverlay = true,
				PositiveOverlayColor = Color.Black,
				UseOverlayText = true,
				TextColor = Color.White,
				TextFont = new System.Drawing.Font("Arial", 12, FontStyle.Bold),
				VertTextAlignment = pdftron.PDF.Redactor.Alignment.e_center,
				HorizTextAlignment = pdftron.PDF.Redactor.Alignment.e_center,
				Border = false,
				ShowRedactedContentRegions = false,
			};

			try
			{
				doc.Lock();
				pdftron.PDF.Redactor.Redact(doc, Black_list, blacks, false, false);
			}
			catch (Exception ex)
			{
				if (SentrySdk.IsEnabled) SentrySdk.CaptureException(ex);
				else CommunicationService.submitErrorReport(ex);
			}
			finally
			{
				doc.Unlock();
			}
		}

		internal static void ResizeToA4(this PDFDoc doc)
		{
			// One undo snapshot covers the whole resize; each page is then scaled under its own
			// lock.
			doc.GetUndoManager()?.TakeSnapshot();
			for (int k = 1; k <= doc.GetPageCount(); ++k)
			{
				try
				{
					doc.Lock();
					doc.GetPage(k).ResizeToA4();
				}
				finally
				{
					doc.Unlock();
				}
			}
		}
		internal static void ResizeToA4(this Page page)
		{
			double width = page.GetPageWidth();
			double height = page.GetPageHeight();
			double format_factor = 1;

			// 8.27 inches in user units; with the default user unit of 1 this is 8.27 × 72 =
			// 595.44.
			double A4_width = 8.27 / (page.GetUserUnitSize() / 72);
			double A4_height = 11.69 / (page.GetUserUnitSize() / 72);

			// The shorter side is scaled to A4 width, e.g. a 612 × 792 page gets factor 595.44 /
			// 612 ≈ 0.973.
			if (width < height)
				format_factor = A4_width / width;
			else
				format_factor = A4_width / height;

			page.Scale(format_factor);
		}
		/// <summary>
		/// Adds to the current rotation; 90, 180, 270 and -90 (taken as 270) are accepted and any
		/// other angle leaves the page unchanged.
		/// </summary>
		internal static void RotatePage(this Page page, int angle)
		{
			Page.Rotate existingRotation = page.GetRotation();
			if (angle == 90)
				page.SetRotation(Page.AddRotations(Page.Rotate.e_90, existingRotation));
			else if (angle == 180)
				page.SetRotation(Page.AddRotations(Page.Rotate.e_180, existingRotation));
			else if (angle == 270 || angle == -90)
				page.SetRotation(Page.AddRotations(Page.Rotate.e_270, existingRotation));
		}
		/// <summary>
		/// Compares each coordinate after rounding, e.g. 10.0004 and 10.0001 match at three
		/// decimals, but 10.0004 and 10.0006 do not although they differ less.
		/// </summary>
		internal static bool IsApproxEqual(this pdftron.PDF.Rect thisRect, pdftron.PDF.Rect otherRect, int decimals = 3)
		{
			if (Math.Round(thisRect.x1, decimals) != Math.Round(otherRect.x1, decimals))
				return false;
			if (Math.Round(thisRect.x2, decimals) != Math.Round(otherRect.x2, decimals))
				return false;
			if (Math.Round(thisRect.y1, decimals) != Math.Round(otherRect.y1, decimals))
				return false;
			if (Math.Round(thisRect.y2, decimals) != Math.Round(otherRect.y2, decimals))
				return false;

			return true;
		}
		/// <summary>
		/// Copies x1 and y1 as the origin without flipping the y axis.
		/// </summary>
		internal static System.Drawing.RectangleF ToRectangleF(this pdftron.PDF.Rect thisRect)
		{
			return new System.Drawing.RectangleF()
			{
				X = (float)thisRect.x1,
				Y = (float)thisRect.y1,
				Width = (float)thisRect.Width(),
				Height = (float)thisRect.Height()
			};
		}
	}
}
