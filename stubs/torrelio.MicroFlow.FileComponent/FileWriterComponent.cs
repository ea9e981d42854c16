// Stand-in for the real components, which are plug-ins that are not in this code: writes the
// step's document into the folder named by its ComponentData, as <Protocol>.xml, and hands the
// document on as the OutputProcess, so that the step's FlowKinds route it on. A write that fails
// sets HasErrors and Exception, so that the step's ErrorFlowKinds are followed.
using System;
using System.IO;
using torrelio.MicroFlow.Model.Database;
using torrelio.MicroFlow.Model.Interface;
using torrelio.MicroFlow.Model.Process;

namespace torrelio.MicroFlow.Components
{
    public class FileWriterComponent : IComponent
    {
        public string GetComponentName()
        {
            return "FileWriter";
        }

        public string GetComponentSample()
        {
            return "<ComponentData><![CDATA[/pasta/de/saida]]></ComponentData>";
        }

        public void Execute(ComponentBag bag)
        {
            bag.OutputProcess = new MicroFlowProcess { Document = bag.InputProcess.Document };
            try
            {
                var folder = bag.ComponentConfig.ComponentData.ToString();
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, bag.InputProcess.Protocol + ".xml"), bag.InputProcess.Document);
                bag.LogHelper.Info("{0} Documento gravado em {1}", bag.DefaultLogMessage, folder);
            }
            catch (Exception ex)
            {
                bag.HasErrors = true;
                bag.Exception = ex;
            }
        }
    }
}
