/*
 * Callbacks for a chart node's transformation: its start, its children's transformed token lists,
 * and its final transformed tokens.
 */
using System;
using com.belrabex.std;
namespace com.belrabex.chartparsing
{
    
    public interface TransformEventHandler
    {
        void startNodeTransform(ChartNode n);
        void endChildrenTransform(ChartNode n, Array<Array<TransformedToken>> childrenTransformation);
        void endNodeTransform(ChartNode n, Array<TransformedToken> transformation);
    }
}
