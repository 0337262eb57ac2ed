/*
 * Builds one message with a wind field and a pressure field, seeds their default quality ranges in
 * the database, and passes them through a device configuration proxy into an editable template
 * repository. Each test asks that repository for a template of a numbered type on a set of source
 * ids. It then converts the template to a view model and checks the resulting scale, pointers,
 * series or display items. xUnit runs the constructor before every test, so no test shares models
 * or a repository with another.
 */
using System;
using System.Linq;
using System.Security.Principal;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.FileRepository;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Charts;
using CALLAREL.TemplateManagerModel.ViewModels.Gauges;
using CALLAREL.TemplateRepositories;
using Xunit;
using static CALLAREL.Tests.Acq.AcqModels;

namespace CALLAREL.Tests.Web
{
    /// <summary>
    /// 020's template optimizers, as a quick view template made on chosen data sources
    /// (CreateTemplateOfType with source ids) runs them: a message with a wind direction field in
    /// degrees (default quality range 0..360) and a pressure field (-5..1100).
    /// </summary>
    public class TemplateOptimizerTests
    {
        private readonly MessageDefinitionModel _message;
        private readonly DataFieldDefinitionModel _wind, _pressure;
        private readonly EditableTemplateRepository _templates;

        public TemplateOptimizerTests()
        {
            var port = Port();
            _message = Message(port, new DelimitedMessageDefModel());
            _wind = Field(_message, 0, "Relative Wind Direction");
            _wind.DisplayName = "Wind";
            _wind.Units.SelectedRefModel = Reference.Units[4];
            _pressure = Field(_message, 1, "Atmospheric Pressure");
            _pressure.DisplayName = "Pressure";
            // A reference model of its own reads the default ranges on its first use, after these.
            const string range = @"INSERT INTO quality_default_range (data_field_cat_id, units_id, lower_bound, upper_bound)
                SELECT @p0, @p1, @p2, @p3 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM quality_default_range WHERE data_field_cat_id = @p0 AND units_id = @p1)";
            // The NOT EXISTS guard turns the insert into a no-op when a row for the category and
            // units pair already exists. Repeated construction against one database therefore
            // leaves a single row, which keeps whatever bounds it already held. Parameters bind in
            // order: category id, units id, low, high.
            using (var context = new callarelEntities())
                foreach (var (field, low, high) in new[] { (_wind, 0, 360), (_pressure, -5, 1100) })
                    context.Database.ExecuteSqlCommand(range, field.Category.SelectedRefModel.ID, field.Units.SelectedRefModel.ID, low, high);
            var config = new DeviceConfigurationModel();
            // Models are keyed by ID. The proxy built from this configuration is the only device
            // source the repository is given.
            foreach (ConfigModel m in new ConfigModel[] { port, _message, _wind, _pressure }) config.ConfigModels[m.ID] = m;
            var devices = (IDeviceConfigurationRepository)new Acq.QaqcTests.Configuration(config).GetTransparentProxy();
            var settings = new AppSettingsRepository();
            _templates = new EditableTemplateRepository(devices, new FreshReference(), new GenericPrincipal(new GenericIdentity("admin"), null), settings, new CallarelFileRepository(settings), null);
        }

        private class FreshReference : IReferenceRepository
        {
            /// <summary>
            /// Passing true lets Activator use a non-public parameterless constructor. Each test
            /// class instance gets its own model, created after the ranges above were inserted.
            /// </summary>
            public ReferenceModel Reference { get; } = (ReferenceModel)Activator.CreateInstance(typeof(ReferenceModel), true);
        }

        /// <summary>A template made on the sources, named as the quick view names it, and its view model.</summary>
        private EditableTemplateViewModel Make(int type, params ConfigModel[] sources) => Make(type, out _, sources);

        private EditableTemplateViewModel Make(int type, out EditableTemplateModel model, params ConfigModel[] sources)
        {
            model = _templates.CreateTemplateOfType(type, sources.Select(s => s.ID).ToArray());
            // When CreateTemplateOfType leaves the name null, a new Guid string is used so
            // conversion gets a name. An existing name is kept.
            model.Name = model.Name ?? Guid.NewGuid().ToString();
            return _templates.ToViewModel(model);
        }

        [Fact]
        public void RadialGaugeOnAFullCircleInDegreesStartsLikeAWindDirectionGauge()
        {
            var gauge = (RadialGaugeControl)Make(4, _wind);
            // Min and Max match the wind range 0..360 seeded in the constructor.
            Assert.Equal(new[] { 0.0, 360, 90, 360 }, new[] { gauge.Scale.Min, gauge.Scale.Max, gauge.Scale.StartAngle, gauge.Scale.EndAngle });
            Assert.Equal(_wind.ID, gauge.Pointers.Single().ItemId);
        }

        [Fact]
        public void LinearGaugeScaleCoversEveryFieldsRangeWithAPointerPerField()
        {
            var gauge = (LinearGaugeControl)Make(7, _message, _wind, _pressure);
            // The scale spans the lowest low and the highest high of the fields: min(0, -5) = -5
            // and max(360, 1100) = 1100. The message id adds no pointer.
            Assert.Equal(new[] { -5.0, 1100 }, new[] { gauge.Scale.Min, gauge.Scale.Max });
            Assert.Equal(new[] { _wind.ID, _pressure.ID }, gauge.Pointers.Select(p => p.ItemId));
            Assert.Equal("Wind, Pressure", gauge.DisplayText);
        }

        [Fact]
        public void NumericGaugeTakesExactlyOneField()
        {
            Assert.Equal(_pressure.ID, ((NumericGaugeControl)Make(8, _message, _pressure)).ItemId);
            // With the message plus pressure there is only one field, so its id is taken. With two
            // fields, ItemId stays Guid.Empty.
            Assert.Equal(Guid.Empty, ((NumericGaugeControl)Make(8, _wind, _pressure)).ItemId);
        }

        [Fact]
        public void ChartHasASeriesPerFieldAndNoneForTheMessage()
        {
            var chart = (ChartControl)Make(3, out var model, _message, _wind, _pressure);
            Assert.Equal(new[] { _wind.ID, _pressure.ID }, chart.Series.Select(s => s.ItemId));
            // The chart title joins the field display names in the same way as the linear gauge
            // text.
            Assert.Equal("Wind, Pressure", ((ChartTemplate)model).Title);
        }

        [Fact]
        public void RealTimeDisplayListsEachSourceByItsKind()
        {
            var display = (RealTimeDisplayTemplateViewModel)Make(1, _message, _wind);
            // Items come out in the order the source ids were passed in.
            Assert.Equal(new[] { "Message", "DataField" }, display.DisplayItemCollection.Select(i => i.ItemType));
            Assert.Equal(new[] { _message.ID, _wind.ID }, display.DisplayItemCollection.Select(i => i.ItemId));
        }
    }
}
