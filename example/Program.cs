using System;
using System.Linq;
using ComPowerShellAdapterLib;

namespace Example
{
    // Plays a COM client's part: runs the script given first, with the snap-ins (modules) given after it.
    static class Program
    {
        static void Main(string[] args)
        {
            IComPowerShellSession session = new ComPowerShellAdapter().Connect(args.Skip(1).ToArray());
            IComPowerShellPipeline pipeline = session.CreatePipeline();
            pipeline.AddScript(args[0]);

            IComPowerShellCommandResults results = pipeline.Run();
            for (int i = 0; i < results.Count; i++)
            {
                Console.WriteLine(results[i].Text);
            }

            session.Close();
        }
    }
}
