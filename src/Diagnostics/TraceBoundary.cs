using System;
using System.Diagnostics;
using System.Linq;

namespace Nordetra.Diagnostics
{
    public class TraceBoundary
    {
        internal TraceBoundary(string type, Guid id)
        {
            this.Id = id;
            this.Type = type;
        }
        
        internal TraceBoundary(string type)
        {
            this.Id = Guid.NewGuid(); 
            this.Type = type;
        }

        public string Type { get; private set; }

        public Guid Id { get; private set; }

        /// <summary>
        /// Starts a new logical operation of the given "type" with the given id and returns a TraceBoundary that provides the information
        /// about the boundary.
        /// </summary>
        public static TraceBoundary Start(string type, Guid id)
        {
            var boundary = new TraceBoundary(type, id);

            // The boundary object itself is pushed onto the logical operation stack so FindCurrent
            // can recover it by type.
            Trace.CorrelationManager.StartLogicalOperation(boundary);
            return boundary;
        }

        /// <summary>
        /// Starts a new logical operation of the given "type" with a new Guid and returns a TraceBoundary that
        /// provides the information about the boundary.
        /// </summary>
        public static TraceBoundary Start(string type)
        {
            var boundary = new TraceBoundary(type);

            Trace.CorrelationManager.StartLogicalOperation(boundary);
            return boundary;
        }

        /// <summary>
        /// Returns a TraceBoundary instance from the stack for the current operation with the given type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns>Returns null if a TraceBoundary for the type does not exist on the stack.</returns>
        public static TraceBoundary FindCurrent(string type)
        {
            var boundaries = Trace.CorrelationManager.LogicalOperationStack.ToArray();

            // The array lists the top of the stack first, so the innermost matching boundary is
            // returned if a type is nested.
            for (var i = 0; i < boundaries.Length; i++)
            {
                var boundary = boundaries[i] as TraceBoundary;
                if (boundary != null && boundary.Type == type)
                {
                    return boundary;
                }
            }

            return null;
        }

        public static void Stop(TraceBoundary boundary)
        {
            var boundaries = Trace.CorrelationManager.LogicalOperationStack.ToArray();

            // Only the boundary on top of the stack may be stopped; compared by reference, and an
            // empty stack fails too unless boundary is null.
            if (boundaries.FirstOrDefault() != boundary)
            {
                throw new InvalidOperationException("A logical operation has not been stopped. The trace boundary is not at the top of the stack.");
            }

            Trace.CorrelationManager.StopLogicalOperation();
        }
    }
}
