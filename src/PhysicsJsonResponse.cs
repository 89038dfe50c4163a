/*
 * A reply or event from the server. Plain replies carry RequestID, AlgorithmID and ReturnVal, with
 * EventID left as Guid.Empty and EventType null. Event replies also name an EventID and an
 * EventType, which AsyncResponseHandler uses to choose its handler.
 */
using System;

namespace Keysight.PhysicsJson 
{
    public class PhysicsJsonResponse
    {
        public PhysicsJsonResponse() { }
        
        public PhysicsJsonResponse(Guid requestID, Guid algorithmID, object returnVal)
        {
            RequestID = requestID;
            AlgorithmID = algorithmID;
            EventID = Guid.Empty;
            EventType = null;
            ReturnVal = returnVal;
        }

        /// <summary>
        /// Runs the three-value constructor first, then overwrites its empty event fields.
        /// </summary>
        public PhysicsJsonResponse(Guid requestID, Guid algorithmID, Guid eventID, string eventType, object returnVal)
            : this(requestID, algorithmID, returnVal)
        {
            EventID = eventID;
            EventType = eventType;
        }

        public Guid RequestID { get; set; }

        public Guid AlgorithmID { get; set; }

        public Guid EventID { get; set; }

        public string EventType { get; set; } 

        //depending on type of json reported, returnval can either be string for error msg or a serialized object
        public object ReturnVal { get; set; }
    }
}
