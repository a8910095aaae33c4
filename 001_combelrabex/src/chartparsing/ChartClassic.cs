/*
 * ChartClassic implements Chart with two square tables of EdgeArray cells, one for complete and
 * one for uncomplete edges, indexed by start and stop vertex. It also keeps a flat list of every
 * recorded edge, indexed by edge id. The add methods build an Edge and file it in the right cell
 * through add. Only when the cell accepts the edge does it get the next id and a place in the flat
 * list, so ids equal list positions. change swaps an existing cell entry for a new edge under the
 * old id. getLastError returns null and getExpectedTerminals returns an empty set.
 */
using System;

namespace com.belrabex.chartparsing {
    public class ChartClassic : Chart {
        /// <summary>
        /// Cells are created lazily by add, so getComplete and getUncomplete return null for a span
        /// that has no edges yet.
        /// </summary>
        private EdgeArray[][] complete;
        private EdgeArray[][] uncomplete;
        /// <summary>
        /// Edge id k is stored at index k; add assigns ids in push order and change keeps the
        /// replaced id's slot pointing at the new edge.
        /// </summary>
        private com.belrabex.std.Array<Edge> edges;
        public int n_vertices;

        public override EdgeArray getComplete(int i, int j)
        {
            return complete[i][j];
        }

        public override EdgeArray getUncomplete(int i, int j)
        {
            return uncomplete[i][j];
        }

        public override Edge getEdge(int id)
        {
            return edges[id];
        }

        public ChartClassic(Grammar g, int n) : base(g) {
            edges = new com.belrabex.std.Array<Edge>();
            // Vertices run from 0 to n, so n=3 gives 4x4 tables; indices outside that range fail
            // on array access.
            n++;
            n_vertices = n;
            complete = new EdgeArray[n][];
            uncomplete = new EdgeArray[n][];
            for (int i=0; i<n; i++) {
                complete[i] = new EdgeArray[n];
                uncomplete[i] = new EdgeArray[n];
            }
        }

        public Edge addCompleteEdge(int start, int end, int rule, int gap, int prec) {
            Edge edge = new Edge(start, end, rule, gap, prec);
            // Returns null when the cell rejects the edge, in which case the edge gets no id and
            // is not recorded in edges.
            if (add(complete, edge)) 
                return edge;
            return null; 
        }
        
        /// <summary>
        /// i is the edge's index inside the complete cell for (start, end). Unlike addCompleteEdge,
        /// there is no rejection check.
        /// </summary>
        public Edge changeCompleteEdge(int start, int end, int rule, int gap, int i, int prec ) {
            
            Edge edge = new Edge(start, end, rule, gap, prec);
            change(complete,edge, i);
            
            return edge;
        }
        
        public Edge addUncompleteEdge(int start, int end, int rule, int gap, int prec) {
            Edge edge = new Edge(start, end, rule, gap, prec);
            if (add(uncomplete, edge)) 
                return edge;
            return null;
        }
        
        public void change(EdgeArray[][] ea, Edge e, int i) {
            // In this change we will want to replace one edge with another, to avoid duplicates in the structure.
            // Because of that, e.id will still be the old id, but e won't be in any of the structures.
            Edge edge = ea[e.start][e.stop].array[i];
            ea[e.start][e.stop].array[i] = e;
            e.id = edge.id;
            edges[e.id] = e;
        }
        
        private bool add(EdgeArray[][] ea, Edge e) {
            if (ea[e.start][e.stop] == null) {
                ea[e.start][e.stop] = new EdgeArray();
            }
            // The id is assigned only after EdgeArray.add accepts the edge. It equals the flat
            // list's length before push, which is the index the edge lands at.
            bool b = ea[e.start][e.stop].add(e);
            if (b) {
                e.id = this.edges.Length;
                edges.push(e);
            }
            return b;
        }
        
        /// <summary>
        /// display the whole structure of the chart on the command line</summary>
        public override void show() {
            System.Console.WriteLine("-----------------");
            System.Console.WriteLine("Complete");
            showImpl(this.grammar, this.complete);
            System.Console.WriteLine("Uncomplete");
            showImpl(this.grammar, this.uncomplete);
        }

        public override void showCount() {
            System.Console.WriteLine("-----------------");
			System.Console.WriteLine("Complete: "+count(this.complete));
            System.Console.WriteLine("Uncomplete: "+count(this.uncomplete));
        }

        /// <summary>
        /// Walks every cell, start vertex first, and writes each edge through Chart.staticShow, so
        /// the edges go to the logger while show's headers go to the console.
        /// </summary>
        void showImpl(Grammar g, EdgeArray[][] eas) {
            for (int i = 0; i < n_vertices; i++) {
                for (int j = 0; j < n_vertices; j++) {
                    EdgeArray ea = eas[i][j];
                    if (ea != null) {
                        for (int s=0; s<ea.n; s++) {
                            Chart.staticShow(g, ea.array[s]);
                        }
                    }     
                }
            }
        }
        
        /// <summary>
        /// Sums the edge counts of all non-null cells.
        /// </summary>
        private int count(EdgeArray[][] eas) {
            int aux = 0;
            for (int i = 0; i < n_vertices; i++) {
                for (int j = 0; j < n_vertices; j++) {
                    EdgeArray ea = eas[i][j];
                    if (ea != null) {
                        aux += ea.n;
                    }
                }
            }
            return aux;
        }

        public override int getNVertices() {
            return this.n_vertices;
        }

        public override ChartParsingException getLastError() {
            return null;
        }

        public override VectorSet<String> getExpectedTerminals() {
            return new VectorSet<String>();  
        }

        public override int getNEdges() {
            return this.edges.Length;
        }
    }
}
