/*
 * Record of an action with metric, file, optional frame and value.
 */
using System;

namespace FFMetrics
{
    class BW_State
    {
        public BW_Action Action;
        public int MetricIndex;
        public int FileIndex;
        public int? Frame;
        public string Value;
    }
}
