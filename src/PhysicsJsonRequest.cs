/*
 * One call sent to the server: the algorithm id, the method name and its arguments, plus a fresh
 * RequestID that lets the synchronous reply be matched to this request.
 */
using System;

namespace Keysight.PhysicsJson 
{
    public class PhysicsJsonRequest
    {
        public PhysicsJsonRequest()
        {
            
        }

        public PhysicsJsonRequest(Guid algorithmID, string methodName, object[] methodParams)
        {
            this.RequestID = Guid.NewGuid();
            this.AlgorithmID = algorithmID;
            this.MethodName = methodName;
            this.MethodParams = methodParams;
        }

        public Guid RequestID { get; set; }

        public Guid AlgorithmID { get; set; }

        public string MethodName { get; set; }

        public object[] MethodParams { get; set; }

    }
}
