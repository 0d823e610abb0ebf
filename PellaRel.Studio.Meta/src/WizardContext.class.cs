/*
 * Passes its constructor arguments unchanged to ParameterContext and adds nothing else.
 */
namespace PellaRel.Studio.Meta
{
    public class WizardContext : ParameterContext
    {
        #region Methods (1) 

        public WizardContext(params object[] contextParams)
            : base(contextParams)
        {}

        #endregion Methods 
    }
}
