/*
 * Orders rectangle and colour pairs by the rectangle's left edge, or by its top edge when
 * CompareVertical is set; the colour never affects the order, and equal edges compare as 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PDFPlusPlus.Helpers
{
	class RedactionTupleComparer : IComparer<Tuple<RectangleF, Color>>
	{
		public bool CompareVertical { get; set; }

		public RedactionTupleComparer( bool compareVertical = false )
		{
			CompareVertical = compareVertical;
		}

		public int Compare( Tuple<RectangleF, Color> x, Tuple<RectangleF, Color> y )
		{
			if( !CompareVertical )
			{
				if( x.Item1.Left < y.Item1.Left )
					return -1;
				if( x.Item1.Left > y.Item1.Left )
					return 1;
				return 0;
			}

			if( x.Item1.Top < y.Item1.Top )
				return -1;
			if( x.Item1.Top > y.Item1.Top )
				return 1;
			return 0;
		}
	}
}
