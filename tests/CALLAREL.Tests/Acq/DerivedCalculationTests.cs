/*
 * Builds an in-memory device configuration with one NMEA wind message and three derived messages:
 * true wind, an average over one field, and sea level pressure. It then feeds NMEA sentences
 * through a CalculationManager and checks the values the derived messages report. The helpers Add,
 * Derived and Result register every model in the shared _configuration by ID, and the test
 * finishes building it before Initialize runs. Update events are counted from handlers, and the
 * test thread waits on that count after each sentence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.ACQ.DerivedCalculations;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Messages.Derived;
using CALLAREL.CFEModel.Models;
using Xunit;
using static CALLAREL.Tests.Acq.AcqModels;

namespace CALLAREL.Tests.Acq
{
    /// <summary>
    /// Derived messages computed by the equations ACQ generates and compiles at run time.
    /// </summary>
    public class DerivedCalculationTests
    {
        /// <summary>
        /// Every model the helpers build goes into this configuration. xUnit makes a new test class
        /// instance per test, so each test starts from an empty one.
        /// </summary>
        private readonly DeviceConfigurationModel _configuration = new DeviceConfigurationModel();

        /// <summary>
        /// Models are keyed by ID, so a second model with the same ID replaces the first. Returning
        /// the model lets calls nest, as in Add(Message(...)).
        /// </summary>
        private T Add<T>(T model) where T : ConfigModel { _configuration.ConfigModels[model.ID] = model; return model; }

        /// <summary>
        /// Parameters get DataFieldPosition 1, 2, ... in argument order and are computed on update.
        /// A parameter is a series only when it is named "series", and FunctionParameterId is set
        /// only for the one named "rwd". For the average below, the lone "series" parameter gets
        /// position 1 and IsSeries true.
        /// </summary>
        private DerivedMessageDefModel Derived(DerivedInterfaceModel derivedInterface, CalculationFunctionModel function, string expression, params (string name, DataFieldDefinitionModel field)[] parameters)
        {
            var message = Add(Message(derivedInterface, new DerivedMessageDefModel { CalculationFunction = function, CalculationExpression = expression }));
            short position = 0;
            foreach (var (name, field) in parameters)
                message.AddCalculationParameter(new CalculationParameterModel { CalculationParameterID = Guid.NewGuid(), ParameterName = name, ParameterBaseDataFieldDef = field,
                    ParameterBaseDataFieldDefId = field.ID, IsComputeOnUpdate = true, IsSeries = name == "series", DataFieldPosition = ++position, FunctionParameterId = name == "rwd" ? 15 : (int?)null });
            return message;
        }

        /// <summary>
        /// A result field is named "result" plus its position, so position 2 gives "result2" for
        /// both names. It is attached to the message and also registered in the configuration.
        /// First throws if no category named "Shortwave Radiation" exists.
        /// </summary>
        private DerivedDataFieldDefModel Result(DerivedMessageDefModel message, short position, int unitsId)
        {
            var field = new DerivedDataFieldDefModel { ID = Guid.NewGuid(), ShipID = 1, DataFieldPosition = position, DisplayName = "result" + position, CalcResultName = "result" + position };
            field.Category.SelectedRefModel = Reference.DataFieldCategories.Values.First(c => c.Name == "Shortwave Radiation");
            field.Units.SelectedRefModel = Reference.Units[unitsId];
            message.AddCalcResultDataFieldDef(field);
            return Add(field);
        }

        [Fact]
        public void TrueWindAverageAndSeaLevelPressureAreComputedByTheCompiledEquations()
        {
            var port = Add(Port());
            var wind = Add(Message(port, new NmeaMessageDefModel(), "$WIWND"));
            // Eight fields at positions 1 to 8 follow the order of the names, so fields[3] is rws
            // and fields[6] is temperature. The names only set the count and order.
            var fields = new[] { "sog", "cog", "hdg", "rws", "rwd", "pressure", "temperature", "height" }.Select((name, i) => Add(Field(wind, (short)(i + 1), "Shortwave Radiation"))).ToArray();
            fields[6].Units.SelectedRefModel = Reference.Units[16];

            var derivedInterface = Add(new DerivedInterfaceModel { ID = Guid.NewGuid(), ShipID = 1, DisplayName = "derived", IsEnabled = true });
            var trueWindFunction = new CalculationFunctionModel();
            trueWindFunction.Load(5, "TrueWind", "", Reference.CalculationFunctionCategories[2], "TrueWind");
            var trueWind = Derived(derivedInterface, trueWindFunction, "TrueWind(sog, cog, hdg, rws, rwd)",
                ("sog", fields[0]), ("cog", fields[1]), ("hdg", fields[2]), ("rws", fields[3]), ("rwd", fields[4]));
            Result(trueWind, 1, 6);
            Result(trueWind, 2, 4);
            // The expression gives the time span and its units as literals. The two arguments
            // below bind timeSpan and timeSpanUnits to positions 2 and 3, after the series at
            // position 1.
            var average = Derived(derivedInterface, Reference.CalculationFunctions[1], "Average(series, 60, s)", ("series", fields[3]));
            average.CalcFunctionArguments = new List<CalculationFunctionArgumentModel>
            {
                new CalculationFunctionArgumentModel { FunctionParameterName = "timeSpan", FunctionParameterParameterPosition = 2 },
                new CalculationFunctionArgumentModel { FunctionParameterName = "timeSpanUnits", FunctionParameterParameterPosition = 3 },
            };
            Result(average, 1, 6);
            // The temperature arrives in degrees Rankine and is converted to kelvin first.
            var seaLevelFunction = new CalculationFunctionModel();
            seaLevelFunction.Load(20, "SeaLevelPressure", "", Reference.CalculationFunctionCategories[1], "SeaLevelPressure");
            var seaLevel = Derived(derivedInterface, seaLevelFunction, "SeaLevelPressure(pressure, temperature, height)", ("pressure", fields[5]), ("temperature", fields[6]), ("height", fields[7]));
            seaLevel.CalculationParameters.Single(p => p.ParameterName == "temperature").UnitsTypeId = 26;
            Result(seaLevel, 1, 18);

            var calculations = new CalculationManager(_configuration);
            // Initialize runs once the configuration is complete and before any message reference
            // is added.
            calculations.Initialize();
            var windMessage = Create(wind);
            calculations.AddBaseMessageReference(windMessage);
            var derivedMessages = Interface(derivedInterface).Messages.Values.Cast<DerivedCustomMessage>().ToList();
            // The wind message is registered as the base input and each derived message as an
            // output; these are the objects fed and read below.
            derivedMessages.ForEach(calculations.AddDerivedMessageReference);

            int updates = 0;
            // Handlers may run off the test thread, hence the Interlocked increment and the polled
            // waits below.
            derivedMessages.ForEach(m => m.MessageUpdated += (s, o) => System.Threading.Interlocked.Increment(ref updates));
            // Steaming north at 10 kn into a 10 kn head wind (the last sentence): the true wind is calm.
            foreach (var (sentence, time) in new[] { ("$WIWND,10.0,0.0,0.0,20.0,0.0,1000,518.67,10*", 0), ("$WIWND,10.0,0.0,0.0,10.0,0.0,1000,518.67,10*", 1), ("$WIWND,10.0,0.0,0.0,10.0,0.0,1000,518.67,10*", 2) })
            {
                // Each sentence ends at '*', so the checksum goes there, followed by the newline
                // that ends the message.
                string data = sentence + Checksum(sentence) + "\n";
                // Each wind sentence should update all three derived messages once, so after three
                // sentences the count is 9.
                int expected = updates + 3;
                windMessage.ProcessMessage(ref data, new DateTime(2024, 1, 1, 0, 0, time, DateTimeKind.Utc), 1m, true);
                // SpinUntil returns false, failing the test, if the three updates do not arrive
                // within 10 s.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => updates >= expected, 10000));
            }
            var trueWindValue = derivedMessages.Single(m => m.ID == trueWind.ID).CurrentValue.Value.Split(',');
            // With sog 10, cog 0, hdg 0, rws 10 and rwd 0, the second comma-separated element of
            // the true wind value is expected to be 0.
            Assert.Equal(0.0, double.Parse(trueWindValue[1]), 6);
            var averageValue = derivedMessages.Single(m => m.ID == average.ID).CurrentValue.Value.Split(',');
            // rws was 20, 10 and 10 at seconds 0, 1 and 2, all inside the 60 s window, so the
            // average is (20 + 10 + 10) / 3 = 40/3 ≈ 13.333.
            Assert.Equal(40.0 / 3, double.Parse(averageValue[1]), 6);
            var seaLevelValue = derivedMessages.Single(m => m.ID == seaLevel.ID).CurrentValue.Value.Split(',');
            // The temperature used is 518.67 °R × 5/9 = 288.15 K, with pressure 1000 and height 10
            // as sent in the sentence.
            Assert.Equal(1000 * Math.Exp(9.81 * 10 / 287.05 / 288.15), double.Parse(seaLevelValue[1]), 6);

            // A sentence whose checksum does not match computes nothing.
            string corrupted = "$WIWND,10.0,0.0,0.0,30.0,0.0,1000,518.67,10*00\n";
            windMessage.ProcessMessage(ref corrupted, new DateTime(2024, 1, 1, 0, 0, 3, DateTimeKind.Utc), 1m, true);
            // The test expects no tenth update within 2 s; SpinUntil returning false means the
            // count stayed at 9.
            Assert.False(System.Threading.SpinWait.SpinUntil(() => updates > 9, 2000));
        }

        /// <summary>
        /// The NMEA checksum is the XOR of every character between the leading '$' and the '*',
        /// written as two uppercase hex digits. For example, "$AB*" gives 'A' (0x41) XOR 'B' (0x42)
        /// = "03".
        /// </summary>
        private static string Checksum(string sentence)
            => sentence.Skip(1).TakeWhile(c => c != '*').Aggregate(0, (sum, c) => sum ^ c).ToString("X2");
    }
}
