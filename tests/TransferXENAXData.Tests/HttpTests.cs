using System.Collections.Generic;
using System.IO;
using TransferXENAXData;
using TransferXENAXData.Data;
using XenaxStandIn;
using Xunit;

namespace TransferXENAXData.Tests
{
    /// <summary>
    /// The library's URLs carry no port, so the stand-in listens on port 80; one at a time.
    /// </summary>
    [Collection("port 80")]
    public class HttpTests
    {
        private const string Address = "127.0.0.2";

        [Fact]
        public void LoadAppliactionLeavesTheApplicationOnTheController()
        {
            using (StandInController controller = new StandInController("Xvi 48V8", 1))
            {
                controller.StartHttp(Address);
                string application = Printed(Run.ControllerJson(2));

                // The whole printed application goes as the single line of the single file.
                Outcome outcome = Run.Transfer(new TransferXENAX(Address, 80, true).LoadAppliaction(), new List<List<string>> { new List<string> { application } });

                Assert.True(outcome.Finished);
                Assert.Equal(application, Printed(controller.ApplicationJson()));
                Assert.Equal(1, controller.Boots);
            }
        }

        [Fact]
        public void GetApplicationReadsTheControllersJson()
        {
            using (StandInController controller = Start(Run.ControllerJson(2)))
            {
                List<List<string>> data = new List<List<string>> { new List<string>() };

                Outcome outcome = Run.Transfer(new TransferXENAX(Address, 80, true).GetApplication(), data);

                Assert.True(outcome.Finished);
                // GetApplication puts the controller's JSON, unchanged, as the only entry of the
                // first list.
                Assert.Equal(Run.ControllerJson(2), Assert.Single(data[0]));
            }
        }

        [Fact]
        public void AnApplicationWithoutInputFunctionsKeepsTheControllersOwn()
        {
            using (StandInController controller = Start(Run.ControllerJson(2)))
            {
                string application = Printed(Run.ControllerJson(7));
                int from = application.IndexOf("   \"input_function_list\"");
                // Cuts every printed line from input_function_list up to, but not including,
                // profile_list.
                string withoutFunctions = application.Remove(from, application.IndexOf("   \"profile_list\"") - from);

                Outcome outcome = Run.Transfer(new TransferXENAX(Address, 80, true).LoadAppliaction(), new List<List<string>> { new List<string> { withoutFunctions } });

                Assert.True(outcome.Finished);
                // The result equals the full motor type 7 application: the functions kept from the
                // controller's own JSON match the removed ones because ControllerJson writes the
                // same functions for every motor type.
                Assert.Equal(application, Printed(controller.ApplicationJson()));
            }
        }

        private static StandInController Start(string controllerJson)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, controllerJson);
            StandInController controller = new StandInController("Xvi 48V8", 1, file);
            File.Delete(file);
            controller.StartHttp(Address);
            return controller;
        }

        private static string Printed(string controllerJson)
        {
            JsonApplication application = new JsonApplication();
            application.parseData(controllerJson);
            return application.ToString();
        }
    }
}
