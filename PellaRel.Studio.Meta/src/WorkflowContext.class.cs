/*
 * Forwards all constructor arguments to ParameterContext without adding members or behaviour.
 */
namespace PellaRel.Studio.Meta
{
    public class WorkflowContext : ParameterContext
    {
        #region Methods (1) 

        public WorkflowContext(params object[] contextParams)
            : base(contextParams)
        {}

        #endregion Methods 
    }
}
