using System.Collections.Generic;
using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
	public class ComplexPolygon
	{
		public class Vertex
		{
			public Vector2 pos;
			public MetaData meta;
			public float x { get { return pos.x; } }
			public float y { get { return pos.y; } }

			public Vertex( Vector2 p ) { pos = p; meta = null; }
			public Vertex( Vector2 p, MetaData d ) { pos = p; meta = d; }
			public Vertex( Vertex v )
			{
				if(v != null)
				{
					pos = v.pos;
					// Copies metadata through meta.Copy(), and a vertex whose meta is null gets a
					// fresh empty MetaData; subclasses of MetaData decide how deep the copy goes.
					meta = v.meta != null ? v.meta.Copy() : new MetaData();
				}
				else
				{
					pos = Vector2.zero;
					meta = null;
				}
			}

			/// <summary>
			/// A null vertex converts to the origin rather than throwing, so a missing vertex
			/// silently reads as (0,0).
			/// </summary>
			public static implicit operator Vector2( Vertex v ) { return v != null? v.pos : Vector2.zero; }
			public static explicit operator Vertex( Vector2 v ) { return new Vertex( v ); }
		}

		public class MetaData
		{
			public MetaData() { }
			/// <summary>
			/// The base class carries no data, so Combine and Copy do nothing beyond making a fresh
			/// empty instance; the union and intersection code always calls Copy then Combine, so
			/// subclasses must override both to keep per-corner data.
			/// </summary>
			public virtual void Combine( MetaData other ) { }
			public virtual MetaData Copy() { return new MetaData(); }
		}

		/// <summary>
		/// Per-vertex bookkeeping used only while walking two outlines in Union; one instance wraps
		/// each vertex of each polygon.
		/// </summary>
		private class VertexAndUnionMetaData
		{
			public Vertex vertex;
			public bool isInsideOtherPolygon;
			public int indexInOtherPolygon;
			public bool wasVisited;
			/// <summary>
			/// A vertex counts as an intersection exactly when a matching position was found in the
			/// other polygon, with -1 meaning no match.
			/// </summary>
			public bool isIntersection { get { return indexInOtherPolygon >= 0; } }

			public VertexAndUnionMetaData( Vertex v )
			{
				vertex = v;
				isInsideOtherPolygon = false;
				indexInOtherPolygon = -1;
				wasVisited = false;
			}
		}

		const char POINT_OPENING_CHARACTER = '(';
		const char POINT_CLOSING_CHARACTER = ')';
		const char POINT_X_Y_SEPARATOR = ',';

		/// <summary>
		/// The union, containment and edge code all treat this list as a closed loop, with the last
		/// vertex joined back to the first.
		/// </summary>
		List<Vertex> vertices;
		LightFallRect? bounds;
		List<LineSegment> lines;
		/// <summary>
		/// Shared scratch set reused by every Contains variant, so those methods are not reentrant
		/// and must not run on one polygon from two threads at once.
		/// </summary>
		HashSet<int> containSkipBuffer;

		public ComplexPolygon( List<Vector2> points )
		{
			this.containSkipBuffer = new HashSet<int>();

			if(points != null)
			{
				this.vertices = points.ConvertAll( ( v ) => { return new Vertex( v ); } );
				// Orientation is computed once here; code that edits the vertex list afterwards
				// must keep isClockwise in step itself.
				this.isClockwise = NavColliderUtil.IsPathClockwise( this.vertices );
			}
			else
			{
				this.vertices = new List<Vertex>();
			}
		}

		public ComplexPolygon( List<Vertex> points )
		{
			this.containSkipBuffer = new HashSet<int>();

			if(points != null)
			{
				// Keeps the caller's list rather than copying it, so later edits through either
				// reference change this polygon.
				this.vertices = points;
				this.isClockwise = NavColliderUtil.IsPathClockwise( this.vertices );
			}
			else
			{
				this.vertices = new List<Vertex>();
			}
		}

		/// <summary>
		/// Parses every "(x,y)" group in order and skips any group whose first two fields do not
		/// parse as floats; text outside parentheses is ignored, and a null string throws.
		/// </summary>
		public ComplexPolygon( string text )
		{
			this.containSkipBuffer = new HashSet<int>();
			this.vertices = new List<Vertex>();
			// Stops one short of the end because an opening bracket in the last character cannot
			// start a complete pair.
			for(int i = 0; i < text.Length - 1; i++)
			{
				if(text[i] == POINT_OPENING_CHARACTER)
				{
					int substrMin = i + 1;
					int closingIndex = text.IndexOf( POINT_CLOSING_CHARACTER, substrMin );
					if(closingIndex >= 0)
					{
						string xyPair = text.Substring( substrMin, closingIndex - substrMin );
						string[] xAndY = xyPair.Split( new char[] { POINT_X_Y_SEPARATOR } );
						float X, Y;
						if(xAndY.Length > 1
							&& float.TryParse( xAndY[0], out X ) && float.TryParse( xAndY[1], out Y ))
						{
							this.vertices.Add( new Vertex( new Vector2( X, Y ) ) );
						}

						// Jumps past the closing bracket so nothing inside a pair is scanned again
						// as a new opening; an unclosed bracket is simply stepped over.
						i = closingIndex;
					}
				}
			}

			this.isClockwise = NavColliderUtil.IsPathClockwise( this.vertices );
		}

		/// <summary>
		/// Corners go min, bottom-right, max, top-left; isClockwise is left false here instead of
		/// being computed from them.
		/// </summary>
		public ComplexPolygon( Rect rect )
		{
			this.containSkipBuffer = new HashSet<int>();
			this.vertices = new List<Vertex>();
			this.vertices.Add( new Vertex( rect.min ) );
			this.vertices.Add( new Vertex( rect.BottomRight() ) );
			this.vertices.Add( new Vertex( rect.max ) );
			this.vertices.Add( new Vertex( rect.TopLeft() ) );
		}

		public ComplexPolygon( ComplexPolygon other )
		{
			this.vertices = new List<Vertex>();
			this.containSkipBuffer = new HashSet<int>();
			if(other != null && other.vertices != null)
			{
				for(int i = 0; i < other.vertices.Count; i++)
				{
					// Each vertex is rebuilt through the copy constructor, so positions are
					// independent and metadata goes through Copy, with a null meta in the source
					// replaced by an empty one.
					this.vertices.Add( new Vertex( other.vertices[i] ) );
				}

				this.isClockwise = NavColliderUtil.IsPathClockwise( this.vertices );
			}
		}

		public bool isClockwise { get; private set; }

		public override string ToString()
		{
			string ret = "Polygon: ";
			for(int i = 0; i < this.vertices.Count; i++)
			{
				ret += ( this.vertices[i].pos ).ToString();
				if(i < this.vertices.Count - 1) ret += ", ";
			}
			return ret;
		}

		/// <summary>
		/// Flips the flag instead of recomputing it, which stays correct only while the flag
		/// matched the actual winding; cached edges are not cleared here.
		/// </summary>
		public void Reverse()
		{
			this.isClockwise = !this.isClockwise;
			this.vertices.Reverse();
		}

		public void MakeCounterClockwise()
		{
			if(this.isClockwise) this.Reverse();
		}

		public void MakeClockwise()
		{
			if(this.isClockwise) return;
			this.Reverse();
		}

		public bool IsValid()
		{
			return this.vertices != null && this.vertices.Count > 2;
		}

		public void RefreshBounds()
		{
			this.bounds = null;
		}

		/// <summary>
		/// Bounds are cached until RefreshBounds; an empty polygon yields a default rect, and a
		/// single vertex yields a zero-sized rect at that point.
		/// </summary>
		public LightFallRect GetBounds()
		{
			if(!this.bounds.HasValue)
			{
				if(this.vertices == null || this.vertices.Count < 1)
				{
					this.bounds = new LightFallRect();
				}
				else
				{
					LightFallRect randomBound = new LightFallRect( this.vertices[0].pos, Vector2.zero );
					for(int i = 1; i < this.vertices.Count; i++)
					{
						randomBound.Encapsulate( this.vertices[i].pos );
					}

					this.bounds = randomBound;
				}
			}

			return this.bounds.Value;
		}

		public void RefreshEdges()
		{
			if(this.lines != null) this.lines.Clear();
		}

		/// <summary>
		/// Edges are built lazily and cached; after moving vertices call RefreshEdges, or the stale
		/// list keeps answering queries. Edge i always runs from vertex i to vertex i+1, wrapping
		/// to vertex 0.
		/// </summary>
		public List<LineSegment> GetEdges()
		{
			if(this.lines == null) this.lines = new List<LineSegment>( this.vertices != null ? this.vertices.Count : 8 );
			if(this.lines.Count < 1 && this.vertices != null && this.vertices.Count > 0)
			{
				for(int i = 0; i < this.vertices.Count; i++)
				{
					int next = i + 1;
					if(next >= this.vertices.Count) next = 0;
					// Edges take the polygon's orientation so their normals face a consistent
					// side, which the containment tests rely on.
					this.lines.Add( new LineSegment( this.vertices[i].pos, this.vertices[next].pos, this.isClockwise ) );
				}
			}
			return this.lines;
		}

		public List<Vertex> GetVertices()
		{
			// Returns the live list, so callers that modify it must refresh bounds and edges
			// themselves.
			return this.vertices;
		}

		/// <summary>
		/// Returns the first vertex within tolerance, or -1 when none is close enough.
		/// </summary>
		public int GetVertexIndex( Vector2 pos, float tolerance = 0.001f )
		{
			return this.vertices.FindIndex( ( v ) => { return v.pos.IsApproxEqual( pos, tolerance ); } );
		}

		public void SetMetaData( int vertex, MetaData meta )
		{
			if(vertex >= 0 && vertex < this.vertices.Count) this.vertices[vertex].meta = meta;
		}

		public MetaData GetMetaData( int vertex )
		{
			if(vertex >= 0 && vertex < this.vertices.Count) return this.vertices[vertex].meta;
			return null;
		}

		/// <summary>
		/// Ray-crossing test toward +x that also treats points on a vertex or a horizontal edge as
		/// inside. The skip buffer stops a vertex shared by two edges from being counted twice.
		/// </summary>
		public bool Contains( Vector2 point )
		{
			// A cheap bounds reject comes first, so points outside the box never touch the edge
			// list.
			if(!this.GetBounds().Contains( point )) return false;

			List<LineSegment> lines = this.GetEdges();
			int windingNumber = 0;
			this.containSkipBuffer.Clear();
			for(int i = 0; i < lines.Count; i++)
			{
				if(this.containSkipBuffer.Contains( i )) continue;

				if(point.IsApproxEqual( lines[i].from ) || point.IsApproxEqual( lines[i].to ))
				{
					// point is on top of some vertice on the poly bounds, so it's contained in poly
					return true;
				}

				Vector2 normal = lines[i].unnormalizedNormal;
				// The x part of the normal is zero only for horizontal edges, and its sign
				// separates the two directions the outline can travel.
				float clockwise = Vector2.Dot( normal, Vector2.right );
				float max = Mathf.Max( lines[i].from.x, lines[i].to.x );
				if(clockwise.IsApproxEqual( 0.0f ))
				{
					// line is facing either up or down, so it's either on one side of it
					// (or on it)
					if(point.x.IsApproxOrMore( Mathf.Min( lines[i].from.x, lines[i].to.x ) )
					  && point.x.IsApproxOrLess( max ))
					{
						if(point.y.IsApproxEqual( lines[i].from.y ) || point.y.IsApproxEqual( lines[i].to.y ))
						{
							// point is on top of some vertice on the poly bounds, so it's
							// contained in poly
							return true;
						}
					}
				}
				//relevant lines are the ones starting at or on a point on the right,
				//  going on a semi line up or down (not exactly horizontal)
				else if(max.IsApproxOrMore( point.x ))
				{
					// we know point is not on a vertice, is somewhere on the left, and it's 
					// either above or below this line. because this line is the one on the way 
					// up, it should be below. so we need to detect if it's actually on top 
					// of a vertice for this line, and if it is, this vertice will appear twice, sharing
					// the same height, one being covered by the first case in the loop, we need to count 
					// it only once. we also need to make sure we are not counting lines that start/end on
					// the left of the poly
					Vector2 linevec = normal.x < 0f ? -normal : normal;
					// Counts only edges lying on the +x side of the point along the edge's
					// right-facing normal, which mirrors casting a ray to the right.
					if(Vector2.Dot( ( lines[i].from - point ), linevec ).IsApproxOrMore( 0.0f ))
					{
						float height, lower;
						bool lineRisesUp = lines[i].from.y < lines[i].to.y;
						if(lineRisesUp)
						{
							height = lines[i].from.y;
							lower = lines[i].to.y;
						}
						else
						{
							height = lines[i].to.y;
							lower = lines[i].from.y;
						}

						if(point.y.IsApproxEqual( height ))
						{
							// we are on top of the edge we are evaluating, we need to check if it's a curve
							// or vertex, because since we only evaluate edges going up, we don't want to increase
							// by 1 because the edge going down would increase it as well because of the shared vertex
							// by checking the angle of both edges we can know if this is a curve or if it's a vertex
							// that is sharing a height with the point. we only need to add 1 to the winding number if this
							// is a curve
							int index = lineRisesUp ? i - 1 : i + 1;
							if(index < 0)
								index = lines.Count - 1;
							else if(index >= lines.Count)
								index = 0;
							if(clockwise > 0f == Vector2.Dot( lines[index].unnormalizedNormal, Vector2.right ) > 0f)
							{
								// only 1 added because this is a curve
								windingNumber++;
							}
							else
							{
								// we add 2 here because we are triggering calculation
								// for both edges sharing this vertex
								windingNumber = windingNumber + 2;
							}
							// The neighbour has been accounted for here, so it is skipped when the
							// loop reaches it.
							this.containSkipBuffer.Add( index );
						}
						else if(point.y.IsApproxEqual( lower ))
						{
							// we are on top of the edge we are evaluating, we need to check if it's a curve
							// or vertex, because since we only evaluate edges going up, we don't want to increase
							// by 1 because the edge going down would increase it as well because of the shared vertex
							// by checking the angle of both edges we can know if this is a curve or if it's a vertex
							// that is sharing a height with the point. we only need to add 1 to the winding number if this
							// is a curve
							int index = lineRisesUp ? i + 1 : i - 1;
							if(index < 0)
								index = lines.Count - 1;
							else if(index >= lines.Count)
								index = 0;
							if(clockwise > 0f == Vector2.Dot( lines[index].unnormalizedNormal, Vector2.right ) > 0f)
							{
								// only 1 added because this is a curve
								windingNumber++;
							}
							else
							{
								// we add 2 here because we are triggering calculation
								// for both edges sharing this vertex
								windingNumber = windingNumber + 2;
							}
							this.containSkipBuffer.Add( index );
						}
						else if(point.y > height && point.y < lower)
						{
							// yep, it's going up (or is a vertical line) and it's above the vertex,
							// while not being on top of it
							windingNumber++;
						}
					}
				}
			}

			// Only parity matters: for example 1 or 3 crossings mean inside and 0 or 2 mean
			// outside, which is why a shared vertex adds either 1 or 2.
			return windingNumber % 2 == 1;
		}

		/// <summary>
		/// Same test as Contains, but it also adds one distance entry per edge visited, so callers
		/// can find the nearest edge in the same pass. Entries are appended to the caller's list
		/// and never cleared.
		/// </summary>
		public bool ContainsCumulative( Vector2 point, ref List<LineAndDistance> lines )
		{
			if(lines == null) lines = new List<LineAndDistance>();

			if(!this.GetBounds().Contains( point )) return false;

			List<LineSegment> ls = this.GetEdges();
			int windingNumber = 0;
			bool isOnPoly = false;
			this.containSkipBuffer.Clear();
			for(int i = 0; i < ls.Count; i++)
			{
				if(this.containSkipBuffer.Contains( i ))
				{
					lines.Add( new LineAndDistance( ls[i], ls[i].DistanceToPoint( point ), 
						false ) );
					continue;
				}

				if(point.IsApproxEqual( ls[i].from ) || point.IsApproxEqual( ls[i].to ))
				{
					// point is on top of some vertice on the poly bounds, so it's contained in poly
					lines.Add( new LineAndDistance( ls[i], 0.0f, false ) );
					// It does not return early, so every remaining edge still gets a distance
					// entry; crossing counting stops once the point is known to be on the outline.
					isOnPoly = true;
					continue;
				}

				Vector2 normal = ls[i].unnormalizedNormal;
				float max = Mathf.Max( ls[i].from.x, ls[i].to.x );
				float clockwise = Vector2.Dot( normal, Vector2.right );
				if(clockwise.IsApproxEqual( 0.0f ))
				{
					// line is facing either up or down, so it's either on one side of it
					// (or on it)
					float min = Mathf.Min( ls[i].from.x, ls[i].to.x );
					float distance;
					if(point.x.IsApproxOrMore( min ) && point.x.IsApproxOrLess( max ))
					{
						if(point.y.IsApproxEqual( ls[i].from.y )) isOnPoly = true;
						distance = 0.0f;
					}
					else if(point.x < min)
					{
						// For horizontal edges the distance is horizontal only; a point above or
						// below a horizontal edge's span reports 0, but only a point at the edge's
						// height is marked on the outline.
						distance = min - point.x;
					}
					else
					{
						distance = point.x - max;
					}

					lines.Add( new LineAndDistance( ls[i], distance, false ) );
				}
				else
				{
					LineAndDistance line = new LineAndDistance( ls[i], ls[i].DistanceToPoint( point ), false );
					lines.Add( line );

					// refer to contains function for info on this algorithm
					//relevant lines are the ones starting at or on a point ont he right,
					//  going on a semi line up or down (not exactly horizontal)
					if(!isOnPoly && max.IsApproxOrMore( point.x ))
					{
						Vector2 linevec = normal.x < 0f ? -normal : normal;
						if(Vector2.Dot( ( ls[i].from - point ), linevec ).IsApproxOrMore( 0.0f ))
						{
							float height, lower;
							bool lineRisesUp = ls[i].from.y < ls[i].to.y;
							if(lineRisesUp)
							{
								height = ls[i].from.y;
								lower = ls[i].to.y;
							}
							else
							{
								height = ls[i].to.y;
								lower = ls[i].from.y;
							}

							if(point.y.IsApproxEqual( height ))
							{
								int index = lineRisesUp ? i - 1 : i + 1;
								if(index < 0)
									index = ls.Count - 1;
								else if(index >= ls.Count)
									index = 0;
								if(clockwise > 0f == Vector2.Dot( ls[index].unnormalizedNormal, Vector2.right ) > 0f)
								{
									// only 1 added because this is a curve
									windingNumber++;
								}
								else
								{
									// we add 2 here because we are triggering calculation
									// for both edges sharing this vertex
									windingNumber = windingNumber + 2;
								}
								this.containSkipBuffer.Add( index );
							}
							else if(point.y.IsApproxEqual( lower ))
							{
								int index = lineRisesUp ? i + 1 : i - 1;
								if(index < 0)
									index = ls.Count - 1;
								else if(index >= ls.Count)
									index = 0;
								if(clockwise > 0f == Vector2.Dot( ls[index].unnormalizedNormal, Vector2.right ) > 0f)
								{
									// only 1 added because this is a curve
									windingNumber++;
								}
								else
								{
									// we add 2 here because we are triggering calculation
									// for both edges sharing this vertex
									windingNumber = windingNumber + 2;
								}
								this.containSkipBuffer.Add( index );
							}
							else if(point.y > height && point.y < lower)
							{
								windingNumber++;
							}
						}
					}
				}
			}

			// Being on a vertex or horizontal edge wins over parity, so boundary points always
			// count as contained.
			return isOnPoly || ( windingNumber % 2 == 1);
		}

		/// <summary>
		/// Strict interior test: any point within tolerance of any edge, including one on a vertex,
		/// counts as outside.
		/// </summary>
		public bool ContainsButNotOnEdge( Vector2 point, float tolerance = 0.01f )
		{
			if(!this.GetBounds().Contains( point )) return false;

			List<LineSegment> lines = this.GetEdges();
			int windingNumber = 0;
			this.containSkipBuffer.Clear();
			for(int i = 0; i < lines.Count; i++)
			{
				if(this.containSkipBuffer.Contains( i )) continue;

				if(point.IsApproxEqual( lines[i].from ) || point.IsApproxEqual( lines[i].to ))
				{
					// point is on top of some vertice on the poly bounds, so it's contained in poly
					// except we just want to check contains butnot on edge
					return false;
				}

				// get distance to actual polygon edge so we can assess point vs tolerance
				float distance = lines[i].DistanceToPoint( point );
				// Returns as soon as one edge is within tolerance, so distance is checked on every
				// edge that is not skipped before any crossing is counted.
				if(distance.IsApproxOrLess( tolerance )) 
					return false; // notice we are doing an "or less" here


				float max = Mathf.Max( lines[i].from.x, lines[i].to.x );
				// if point is in the left of the line, and is not too close to polyline
				// normvec will dot to 0.
				if(max.IsApproxOrMore( point.x ))
				{
					// refer to contains function for info on this algorithm
					//relevant lines are the ones starting at or on a point ont he right,
					//  going on a semi line up or down (not exactly horizontal)
					Vector2 normal = lines[i].unnormalizedNormal;
					Vector2 linevec = normal.x < 0f ? -normal : normal;
					if(Vector2.Dot( ( lines[i].from - point ), linevec ).IsApproxOrMore( 0.0f ))
					{
						float height, lower;
						bool lineRisesUp = lines[i].from.y < lines[i].to.y;
						if(lineRisesUp)
						{
							height = lines[i].from.y;
							lower = lines[i].to.y;
						}
						else
						{
							height = lines[i].to.y;
							lower = lines[i].from.y;
						}

						//line normal x always points to the outside
						float clockwise = Vector2.Dot( normal, Vector2.right );
						if(point.y.IsApproxEqual( height ))
						{
							// we are on top of the edge we are evaluating, we need to check if it's a curve
							// or vertex, because since we only evaluate edges going up, we don't want to increase
							// by 1 because the edge going down would increase it as well because of the shared vertex
							// by checking the angle of both edges we can know if this is a curve or if it's a vertex
							// that is sharing a height with the point. we only need to add 1 to the winding number if this
							// is a curve
							int index = lineRisesUp ? i - 1 : i + 1;
							if(index < 0)
								index = lines.Count - 1;
							else if(index >= lines.Count)
								index = 0;
							if(clockwise > 0f == Vector2.Dot( lines[index].unnormalizedNormal, Vector2.right ) > 0f)
							{
								// only 1 added because this is a curve
								windingNumber++;
							}
							else
							{
								// we add 2 here because we are triggering calculation
								// for both edges sharing this vertex
								windingNumber = windingNumber + 2;
							}
							this.containSkipBuffer.Add( index );
						}
						else if(point.y.IsApproxEqual( lower ))
						{
							int index = lineRisesUp ? i + 1 : i - 1;
							if(index < 0)
								index = lines.Count - 1;
							else if(index >= lines.Count)
								index = 0;
							if(clockwise > 0f == Vector2.Dot( lines[index].unnormalizedNormal, Vector2.right ) > 0f)
							{
								// only 1 added because this is a curve
								windingNumber++;
							}
							else
							{
								// we add 2 here because we are triggering calculation
								// for both edges sharing this vertex
								windingNumber = windingNumber + 2;
							}

							this.containSkipBuffer.Add( index );
						}
						else if(point.y > height && point.y < lower)
						{
							windingNumber++;
						}
					}
				}
			}

			return windingNumber % 2 == 1;
		}

		/// <summary>
		/// Combines the strict interior test with distance gathering; on an early false return the
		/// list holds only the edges visited so far, and the default tolerance is ten times that of
		/// ContainsButNotOnEdge.
		/// </summary>
		public bool ContainsButNotOnEdgeCumulative( Vector2 point, ref List<LineAndDistance> edgesAndDistance, float tolerance = 0.1f )
		{
			if(edgesAndDistance == null) edgesAndDistance = new List<LineAndDistance>();

			if(!this.GetBounds().Contains( point )) return false;

			List<LineSegment> lines = this.GetEdges();
			int windingNumber = 0;
			this.containSkipBuffer.Clear();
			for(int i = 0; i < lines.Count; i++)
			{
				if(this.containSkipBuffer.Contains( i ))
				{
					edgesAndDistance.Add( new LineAndDistance( lines[i], lines[i].DistanceToPoint( point ), 
						false ) );
					continue;
				}

				if(point.IsApproxEqual( lines[i].from ) || point.IsApproxEqual( lines[i].to ))
				{
					// point is on top of some vertice on the poly bounds, so it's contained in poly
					// except we just want to check contains butnot on edge
					return false;
				}

				// get distance to actual polygon edge so we can assess point vs tolerance
				float distance = lines[i].DistanceToPoint( point );
				if(distance.IsApproxOrLess( tolerance )) 
					return false; // notice we are doing an "or less" here

				LineAndDistance line = new LineAndDistance( lines[i], distance, false );
				edgesAndDistance.Add( line );

				float max = Mathf.Max( lines[i].from.x, lines[i].to.x );
				// if point is in the left of the line, and is not too close to polyline
				// normvec will dot to 0.
				if(max.IsApproxOrMore( point.x ))
				{
					// refer to contains function for info on this algorithm
					//relevant lines are the ones starting at or on a point ont he right,
					//  going on a semi line up or down (not exactly horizontal)
					Vector2 normal = lines[i].unnormalizedNormal;
					Vector2 linevec = normal.x < 0f ? -normal : normal;
					if(Vector2.Dot( ( lines[i].from - point ), linevec ).IsApproxOrMore( 0.0f ))
					{
						float height, lower;
						bool lineRisesUp = lines[i].from.y < lines[i].to.y;
						if(lineRisesUp)
						{
							height = lines[i].from.y;
							lower = lines[i].to.y;
						}
						else
						{
							height = lines[i].to.y;
							lower = lines[i].from.y;
						}

						//line normal x always points to the outside
						float clockwise = Vector2.Dot( normal, Vector2.right );
						if(point.y.IsApproxEqual( height ))
						{
							int index = lineRisesUp ? i - 1 : i + 1;
							if(index < 0)
								index = lines.Count - 1;
							else if(index >= lines.Count)
								index = 0;
							if(clockwise > 0f == Vector2.Dot( lines[index].unnormalizedNormal, Vector2.right ) > 0f)
							{
								// only 1 added because this is a curve
								windingNumber++;
							}
							else
							{
								// we add 2 here because we are triggering calculation
								// for both edges sharing this vertex
								windingNumber = windingNumber + 2;
							}
							this.containSkipBuffer.Add( index );
						}
						else if(point.y.IsApproxEqual( lower ))
						{
							int index = lineRisesUp ? i + 1 : i - 1;
							if(index < 0)
								index = lines.Count - 1;
							else if(index >= lines.Count)
								index = 0;
							if(clockwise > 0f == Vector2.Dot( lines[index].unnormalizedNormal, Vector2.right ) > 0f)
							{
								// only 1 added because this is a curve
								windingNumber++;
							}
							else
							{
								// we add 2 here because we are triggering calculation
								// for both edges sharing this vertex
								windingNumber = windingNumber + 2;
							}

							this.containSkipBuffer.Add( index );
						}
						else if(point.y > height && point.y < lower)
						{
							windingNumber++;
						}
					}
				}
			}

			return windingNumber % 2 == 1;
		}

		public bool IntersectsOrContains( LineSegment line, ref List<Vector2> intersections )
		{
			if(intersections == null) intersections = new List<Vector2>();

			// Rejects on bounds first; the list keeps whatever crossings were already in it even
			// on this early false.
			if(!this.GetBounds().IntersectsOrContains( line.from, line.to )) return false;

			List<LineSegment> lines = this.GetEdges();

			for(int i = 0; i < lines.Count; i++)
			{
				Vector2 intersect;
				if(lines[i].Intersects( line, out intersect )) intersections.Add( intersect );
			}

			// Without any crossing the segment can still touch the polygon by lying wholly inside
			// it, so each endpoint is tested.
			if(intersections.Count < 1)
			{
				if(this.Contains( line.from ) || this.Contains( line.to ))
					return true;
				else
					return false;
			}

			return true;
		}

		/// <summary>
		/// Tests every edge of the other polygon against this one and adds all crossings to one
		/// list, which may contain duplicates where edges meet at a vertex. With
		/// gatherAllIntersections false it stops at the first edge that touches.
		/// </summary>
		public bool IntersectsOrContains( ComplexPolygon polygon,
			ref List<Vector2> intersections, bool gatherAllIntersections = true )
		{
			if(intersections == null) intersections = new List<Vector2>();

			if(polygon == null) return false;

			if(!this.GetBounds().Overlaps( polygon.GetBounds(), 0.001f )) return false;

			bool anyContains = false;
			List<LineSegment> lines = polygon.GetEdges();
			for(int i = 0; i < lines.Count; i++)
			{
				if(this.IntersectsOrContains( lines[i], ref intersections ))
				{
					if(gatherAllIntersections)
					{
						anyContains = true;
					}
					else
					{
						return true;
					}
				}
			}
			return anyContains;
		}

		/// <summary>
		/// Merges two outlines by walking the outer boundary from a corner that is certainly
		/// outside both shapes. Returns this for a null or identical argument, the containing
		/// polygon when one holds the other with no crossings, and null when the walk fails or
		/// nothing overlaps.
		/// </summary>
		public ComplexPolygon Union( ComplexPolygon other, bool areIntersectionsPreComputed )
		{
			if(other == null || other == this) return this;


			ComplexPolygon thisPoly = this;
			ComplexPolygon otherPoly = other;

			List<Vector2> intersections = new List<Vector2>();
			bool thisIntersectsOther = false;
			if(areIntersectionsPreComputed)
			{
				if(thisPoly.GatherPreExistingIntersections( otherPoly, ref intersections ))
				{
					thisIntersectsOther = true;
				}
			}
			else
			{
				if(thisPoly.IntersectsOrContains( otherPoly, ref intersections, true ))
				{
					thisIntersectsOther = true;

					// Removes near-duplicate crossings so the same point is not inserted twice
					// into an outline, which would give a zero-length edge.
					for(int i = 0; i < intersections.Count; i++)
					{
						for(int j = intersections.Count - 1; j > i; j--)
						{
							if(intersections[i].IsApproxEqual( intersections[j] ))
								intersections.RemoveAt( j );
						}
					}

					// Works on copies so inserting crossing points never changes the caller's
					// polygons.
					thisPoly = new ComplexPolygon( this );
					otherPoly = new ComplexPolygon( other );

					thisPoly.AddIntersectionPoints( intersections );
					otherPoly.AddIntersectionPoints( intersections );
				}
			}

			if(thisPoly.isClockwise != otherPoly.isClockwise)
			{
				// Copies before reversing so a polygon the caller still owns is never flipped in
				// place.
				if(thisPoly == this || otherPoly == other)
				{
					thisPoly = new ComplexPolygon( thisPoly );
					otherPoly = new ComplexPolygon( otherPoly );
				}
				thisPoly.MakeCounterClockwise();
				otherPoly.MakeCounterClockwise();
			}

			if(thisIntersectsOther)
			{
				if(thisPoly.vertices.Count < 3 || otherPoly.vertices.Count < 3) return null;

				List<VertexAndUnionMetaData> thesePoints 
					= new List<VertexAndUnionMetaData>( thisPoly.vertices.ConvertAll( 
						( v ) => { return new VertexAndUnionMetaData( v ); } ) );
				List<VertexAndUnionMetaData> others
					= new List<VertexAndUnionMetaData>( otherPoly.vertices.ConvertAll( 
						( v ) => { return new VertexAndUnionMetaData( v ); } ) );

				// populate vertices with indices on the other polygon
				for(int i = 0; i < thesePoints.Count; i++)
				{
					// Vertices that match by position act as crossing points; with several matches
					// only the first is linked, and a later one overwrites the back link on that
					// vertex.
					int j = others.FindIndex( ( v ) =>
					{
						return v.vertex.pos.IsApproxEqual( thesePoints[i].vertex.pos );
					} );

					if(j >= 0)
					{
						thesePoints[i].indexInOtherPolygon = j;
						others[j].indexInOtherPolygon = i;
					}
				}

				// populate vertices if they are inside the other polygon
				for(int i = 0; i < thesePoints.Count; i++)
				{
					// The strict test keeps vertices lying on the other outline from being marked
					// inside, since those still belong on the union's boundary.
					if(otherPoly.ContainsButNotOnEdge( thesePoints[i].vertex.pos, 0.01f ))
						thesePoints[i].isInsideOtherPolygon = true;
				}

				for(int i = 0; i < others.Count; i++)
				{
					if(thisPoly.ContainsButNotOnEdge( others[i].vertex.pos, 0.01f ))
						others[i].isInsideOtherPolygon = true;
				}

				List<Vertex> newVertices = new List<Vertex>();
				bool useOtherArray = false;
				int resumeHere = -1;
				// The leftmost vertex that is neither shared nor inside the other shape must lie
				// on the outer boundary, so the walk starts there.
				float minX = float.MaxValue;
				for(int i = 0; i < thesePoints.Count; i++)
				{
					VertexAndUnionMetaData vert = thesePoints[i];
					if(!vert.isIntersection && !vert.isInsideOtherPolygon && vert.vertex.x < minX)
					{
						minX = vert.vertex.x;
						useOtherArray = false;
						resumeHere = i;
					}
				}

				for(int i = 0; i < others.Count; i++)
				{
					VertexAndUnionMetaData vert = others[i];
					if(!vert.isIntersection && !vert.isInsideOtherPolygon && vert.vertex.x < minX)
					{
						minX = vert.vertex.x;
						useOtherArray = true;
						resumeHere = i;
					}
				}

				// No starting vertex means every corner is shared or covered, so no outline can be
				// traced.
				if(resumeHere < 0) return null;

				if(useOtherArray)
				{
					others[resumeHere].wasVisited = true;
					MetaData startMeta = others[resumeHere].vertex.meta.Copy();
					if(others[resumeHere].isIntersection)
						startMeta.Combine( thesePoints[others[resumeHere].indexInOtherPolygon].vertex.meta );
					newVertices.Add( new Vertex( others[resumeHere].vertex.pos, startMeta ) );
				}
				else
				{
					thesePoints[resumeHere].wasVisited = true;
					MetaData startMeta = thesePoints[resumeHere].vertex.meta.Copy();
					if(thesePoints[resumeHere].isIntersection)
						startMeta.Combine( others[thesePoints[resumeHere].indexInOtherPolygon].vertex.meta );
					newVertices.Add( new Vertex( thesePoints[resumeHere].vertex.pos, startMeta ) );
				}

				bool resumeOtherArray = useOtherArray;
				int resumeIndex = resumeHere;

				int stuckPrevent = -1;
				// A correct walk visits each vertex at most once per list, so twice the combined
				// count gives headroom; going past it is treated as failure and returns null.
				int maxIters = (thesePoints.Count + others.Count) * 2;
				while(true)
				{
					if((++stuckPrevent) >= maxIters) return null; // prevent an endless loop by accident

					List<VertexAndUnionMetaData> thesePoints2;
					List<VertexAndUnionMetaData> others2;
					if(useOtherArray)
					{
						thesePoints2 = others;
						others2 = thesePoints;
					}
					else
					{
						thesePoints2 = thesePoints;
						others2 = others;
					}

					// resumeHere and resumeIndex point into whichever list is current, which is
					// why the stop test also compares which list the walk started in.
					resumeHere = (resumeHere + 1) % thesePoints2.Count;

					if(resumeOtherArray == useOtherArray && resumeHere == resumeIndex)
					{
						break;
					}
					else
					{
						VertexAndUnionMetaData v = thesePoints2[resumeHere];

						// we need to be careful, a vertice may be an intersection, 
						// and still be in an endless loop because Z path prevents us
						// from collecting a valid path. we need to add it as an intersection
						// to both arrays, and if we encounter that same vertice with
						// an unvisited edge here, we stop following this array untill we encounter
						// it via the other
						// if path A paths into B, and path B leaves and never returns, then we don't 
						// have a path to follow
						// if path A goes into B, crosses over it and goes out, and path B goes to A,
						// doubles back and exits, then we need to start at A, jump into B, double back
						// and jump into A
						if(v.isIntersection)
						{
							VertexAndUnionMetaData v2 = others2[v.indexInOtherPolygon];

							// next index in this polygon
							int nextInd = (resumeHere + 1) % thesePoints2.Count;
							// next index in other polygon
							int nextInd2 = (v.indexInOtherPolygon + 1) % others2.Count;
							// next vertex in this polygon
							VertexAndUnionMetaData nextThis = thesePoints2[nextInd];
							// next vertex in other polygon
							VertexAndUnionMetaData nextOther = others2[nextInd2];

							v.wasVisited = true;
							v2.wasVisited = true;

							// When the next step would land back on the starting vertex, the
							// crossing is added and the walk goes on to close the loop rather than
							// switching lists.
							if(resumeOtherArray == useOtherArray)
							{
								if(nextInd == resumeIndex)
								{
									MetaData endingMeta = v.vertex.meta.Copy();
									endingMeta.Combine( v2.vertex.meta );
									newVertices.Add( new Vertex( v.vertex.pos, endingMeta ) );
									continue;
								}
							}
							else
							{
								if(nextInd2 == resumeIndex)
								{
									MetaData endingMeta = v2.vertex.meta.Copy();
									endingMeta.Combine( v.vertex.meta );
									useOtherArray = !useOtherArray;
									resumeHere = v.indexInOtherPolygon;
									newVertices.Add( new Vertex( v2.vertex.pos, endingMeta ) );
									continue;
								}
							}

							// either:
							// 	one of them is inside the other, we want to switch
							// 	only the visited inside path
							if(nextThis.isInsideOtherPolygon !=
								nextOther.isInsideOtherPolygon)
							{
								if(nextThis.isInsideOtherPolygon)
								{
									MetaData endingMeta = v2.vertex.meta.Copy();
									endingMeta.Combine( v.vertex.meta );
									useOtherArray = !useOtherArray;
									resumeHere = v.indexInOtherPolygon;
									newVertices.Add( new Vertex( v2.vertex.pos, endingMeta ) );
								}
								else
								{
									MetaData endingMeta = v.vertex.meta.Copy();
									endingMeta.Combine( v2.vertex.meta );
									newVertices.Add( new Vertex( v.vertex.pos, endingMeta ) );
								}
							}
							// or:
							// 	none inside either (maybe they overlap - special case)
							// 	then switch to an inside one
							else
							{
								MetaData endingMeta = v2.vertex.meta.Copy();
								endingMeta.Combine( v.vertex.meta );
								useOtherArray = !useOtherArray;
								resumeHere = v.indexInOtherPolygon;
								newVertices.Add( new Vertex( v2.vertex.pos, endingMeta ) );
							}
						}
						else
						{
							v.wasVisited = true;
							newVertices.Add( new Vertex( v.vertex.pos, v.vertex.meta.Copy() ) );
						}
					}
				}

				// The result gets its orientation recomputed from the traced vertices.
				return new ComplexPolygon( newVertices );

			}
			else if(vertices.Count >= 3 && other.vertices.Count >= 3)
			{
				if(thisPoly.Contains( otherPoly.vertices[0].pos )) return thisPoly;

				if(otherPoly.Contains( thisPoly.vertices[0].pos )) return otherPoly;
			}

			return null;
		}

		/// <summary>
		/// Inserts each point into the edge that is first within tolerance, or else the nearest
		/// edge. Note that tolerance is compared with squared distance, so 0.001 covers about 0.03
		/// units. Metadata is the start vertex's data combined with the end vertex's.
		/// </summary>
		public int AddIntersectionPoints( List<Vector2> intersections, float tolerance=0.001f )
		{
			if(vertices == null) return 0;

			int insertedPoints = 0;
			for(int i = 0; i < intersections.Count; i++)
			{
				// we might be feeding this thing oddly specific points that are not exactly 
				// on the edge even though they should be
				int closestLineIndex = -1;
				float closestDistance = float.MaxValue;

				// Edges are refetched on each pass because the previous insert cleared them, so
				// later points see the newly split edges.
				List<LineSegment> lines = GetEdges();
				for(int j = 0; j < lines.Count; j++)
				{
					Vector2 closestPoint = lines[j].ClosestPointOnLine( intersections[i], 
						clamp: true );
					float sqDist = LightfallUtilities.SqDistance( closestPoint, intersections[i] );
					if(sqDist <= tolerance)
					{
						closestLineIndex = j;
						break;
					}
					else if(sqDist < closestDistance)
					{
						closestLineIndex = j;
						closestDistance = sqDist;
					}
				}

				if(closestLineIndex >= 0)
				{
					insertedPoints++;
					int next = closestLineIndex + 1;
					if(next >= vertices.Count) next = 0;
					MetaData meta = vertices[closestLineIndex].meta.Copy();
					meta.Combine( vertices[next].meta );
					// Inserting right after the edge's start vertex splits that edge in two and
					// keeps the loop in order.
					vertices.Insert( closestLineIndex + 1, new Vertex( intersections[i], meta ) );
					RefreshEdges();
				}
			}

			RefreshBounds();

			return insertedPoints;
		}

		/// <summary>
		/// Only exact shared vertices count; crossings in the middle of edges are not found. Each
		/// of this polygon's vertices is added at most once.
		/// </summary>
		public bool GatherPreExistingIntersections( ComplexPolygon other, 
			ref List<Vector2> intersections )
		{
			if(intersections == null) intersections = new List<Vector2>();

			int sharedPoints = 0;
			for(int i = 0; i < vertices.Count; i++)
			{
				for(int j = 0; j < other.vertices.Count; j++)
				{
					if(vertices[i].pos.IsApproxEqual( other.vertices[j].pos ))
					{
						sharedPoints++;
						intersections.Add( vertices[i].pos );
						break;
					}
				}
			}
			return sharedPoints > 0;
		}

		/// <summary>
		/// Angle at p1 measured on one fixed side of the turn, from 0 to 360: a left turn (cross
		/// product z of 0 or more) gives the plain angle between the two edges, and a right turn
		/// gives 360 minus it. For example a 90-degree left turn gives 90, and the same right turn
		/// gives 270.
		/// </summary>
		public float GetInnerAngle( Vector2 p0, Vector2 p1, Vector2 p2 )
		{
			Vector2 p0ToP1 = p1 - p0;
			Vector2 p1ToP2 = p2 - p1;
			float det = Vector3.Cross(p0ToP1.ToVector3(), p1ToP2.ToVector3()).z;

			return det >= 0f
				? Vector2.Angle( -p0ToP1, p1ToP2 )
				: 360f - Vector2.Angle( -p0ToP1, p1ToP2 );
		}
	}
}
