/*
 * Combines per-page redaction caches, keyed by an int, into answers for the whole file: which
 * terms were found, how often they occur, and how many occurrences are still marked. Each query
 * walks every entry in Pages and merges or sums the page results, so the file level stores nothing
 * but the dictionary. FoundTerm wraps one term with a reference to a file cache and computes its
 * values on each read. Only setting Include raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace PDFPlusPlus.Helpers
{
	internal class PDFRedactionFileCache
	{
		public Dictionary<int, PDFRedactionPageCache> Pages;

		public List<string> GetListOfFoundTerms()
		{
			List<string> foundTerms = new List<string>();

			foreach( KeyValuePair<int, PDFRedactionPageCache> page in Pages )
			{
				foundTerms.AddRange( page.Value.GetFoundTerms() );
			}

			// Distinct removes terms found on several pages, so each term appears once; Sort then
			// uses the default string comparer.
			foundTerms = foundTerms.Distinct().ToList();
			foundTerms.Sort();

			return foundTerms;
		}

		public int GetOccurrencesOfTerm(string term)
		{
			int count = 0;

			foreach( KeyValuePair<int, PDFRedactionPageCache> page in Pages )
			{
				count += page.Value.GetOccurrencesOfTerm( term );
			}

			return count;
		}

		public class FoundTerm : INotifyPropertyChanged
		{
			PDFRedactionFileCache fileCache;
			public string Term;

			public FoundTerm( PDFRedactionFileCache fc )
			{
				fileCache = fc;
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public int Occurrences
			{
				get
				{
					return fileCache.GetOccurrencesOfTerm( Term );
				}
			}
			public bool Include
			{
				get
				{
					foreach( KeyValuePair<int, PDFRedactionPageCache> page in fileCache.Pages )
					{
						// True if any page does not exclude the term; false only when every page
						// excludes it or there are no pages.
						if( !page.Value.GetIsTermExcluded( Term ) )
							return true;
					}
					return false;
				}
				set
				{
					// The same choice is written to every page, so a term excluded on only some
					// pages reads as included until it is set.
					foreach( KeyValuePair<int, PDFRedactionPageCache> page in fileCache.Pages )
						page.Value.IncludeTermInRedaction( Term, value );

					PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( "Include" ) );
				}
			}
			public string TermAndOccurrences => $"{Term} ({Occurrences})";
			public SearchResultGroups GroupName
			{
				get
				{
					foreach( KeyValuePair<int, PDFRedactionPageCache> page in fileCache.Pages )
					{
						// Uses the first page, in dictionary enumeration order, that has an
						// occurrence; if there is none, Søgning is returned.
						if( page.Value.GetOccurrencesOfTerm( Term ) > 0 )
							return page.Value.GetGroup( Term );
					}

					return SearchResultGroups.Søgning;
				}
			}
			public string TermOverlaytext
			{
				get
				{
					foreach( KeyValuePair<int, PDFRedactionPageCache> page in fileCache.Pages )
					{
						if( page.Value.GetOccurrencesOfTerm( Term ) > 0 )
							return page.Value.GetTermsOverlayString( Term );
					}

					return string.Empty;
				}
			}
		}

		public int NumberOfRedactionsMarked
		{
			get
			{
				int num = 0;
				// Counts only pages where the term is not excluded; for example, 2 included hits
				// on one page and 3 excluded hits on another add 2.
				foreach( string term in GetListOfFoundTerms() )
				{
					foreach( KeyValuePair<int, PDFRedactionPageCache> page in Pages )
					{
						if( !page.Value.GetIsTermExcluded( term ) )
						{
							num += page.Value.GetOccurrencesOfTerm( term );
						}
					}
				}

				return num;
			}
		}

		public PDFRedactionFileCache()
		{
			Pages = new Dictionary<int, PDFRedactionPageCache>();
		}

		public void Invalidate()
		{
			foreach( KeyValuePair<int, PDFRedactionPageCache> page in Pages )
			{
				// Each page is invalidated before the dictionary is emptied.
				page.Value.Invalidate();
			}

			Pages.Clear();
		}

	}
}
