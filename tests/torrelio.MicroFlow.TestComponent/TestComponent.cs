/*
 * Test plug-ins driven by ComponentData. Execute always copies the input document into a new
 * OutputProcess. The exact text "erro" marks the step failed and raises Attempts by one. Any other
 * text sets two fixed documents for the step to hand on. Upper joins its arguments with bars and
 * upper-cases the result.
 */
using System.Collections.Generic;
using torrelio.MicroFlow.Model.Database;
using torrelio.MicroFlow.Model.Interface;
using torrelio.MicroFlow.Model.Process;

namespace torrelio.MicroFlow.TestComponent
{
    /// <summary>
    /// ComponentData "erro": falha e pede mais uma tentativa; "documentos": devolve dois documentos.
    /// </summary>
    public class TestComponent : IComponent
    {
        public string GetComponentName() => "Teste";

        public string GetComponentSample() => "erro | documentos";

        public void Execute(ComponentBag bag)
        {
            bag.OutputProcess = new MicroFlowProcess { Document = bag.InputProcess.Document };
            // Only the exact text "erro" fails. "documentos" and every other value take the else
            // branch.
            if (bag.ComponentConfig.ComponentData.ToString() == "erro")
            {
                bag.HasErrors = true;
                bag.Attempts = bag.Attempts + 1;
            }
            else
            {
                bag.OutputProcess.Documents = new List<string> { "<a/>", "<b/>" };
            }
        }
    }

    public class Upper : ICustomAssembly
    {
        /// <summary>
        /// Execute("a", "b") gives "A|B", and a call with no arguments gives an empty string.
        /// </summary>
        public string Execute(params string[] data) => string.Join("|", data).ToUpperInvariant();
    }
}
