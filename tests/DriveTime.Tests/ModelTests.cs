/*
 * Unit tests for the model layer. They run against in-memory fakes of the MapInfo catalog, table
 * and column interfaces, and against the real settings, palettes, resources and files in a temp
 * folder. The fakes let a test choose which tables are open and which one is the selection, and
 * then refresh the table collection to see how it reacts. The settings test shares the one saved
 * settings object with the other test classes, so it resets and saves it at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriveTime.Controls;
using DriveTime.Model;
using DriveTime.Properties;
using DriveTimeApi.Model;
using MapInfo.Types;
using MapInfo.Types.Data;
using Xunit;

namespace DriveTime.Tests
{
    public class ModelTests
    {
        #region Fakes

        private sealed class FakeColumn : IColumn
        {
            public string Name { get; set; }
            public ColumnType Type { get; set; }
            public int Width { get; set; }
        }

        /// <summary>
        /// Only the members a test sets carry data. Row counts are zero and the edit and in-use
        /// checks report false, so no table ever looks busy or changed.
        /// </summary>
        private sealed class FakeTable : ITable
        {
            public string Alias { get; set; }
            public string FullPath { get; set; }
            public TableType TableType { get; set; }
            public DataFormat DataFormat => DataFormat.NativeX;
            public IEnumerable<IColumn> Columns { get; set; }
            public ITable BaseTable { get; set; }
            public long RowCount() => 0;
            public void Close(bool interactive) { }
            public bool PendingEdits() => false;
            public bool InUse() => false;
            public void AdoptTransactions() { }
        }

        /// <summary>
        /// Acts as both the catalog and its table list. Enumeration and GetByPath read Open, the
        /// selection queries read Selection, and opening a table throws, so any attempt by the code
        /// under test to load a file fails the test.
        /// </summary>
        private sealed class FakeCatalog : ICatalog, ITables
        {
            public readonly List<ITable> Open = new List<ITable>();
            public ITable Selection;
#pragma warning disable 67
            /// <summary>
            /// These events exist only to satisfy the interfaces and nothing raises them, so the
            /// unused-event warning is turned off around them.
            /// </summary>
            public event EventHandler TableOpened, TableClosed, SelectionChanged, AllTablesClosed;
#pragma warning restore 67
            public ITables Tables => this;
            public long SelectionCount() => Selection == null ? 0 : 1;
            public ITable SelectionTable() => Selection;
            public ITable OpenTable(string path) => throw new NotSupportedException();
            public ITable OpenTable(string path, int flags, string alias) => throw new NotSupportedException();
            public ITable GetByPath(string path) => Open.FirstOrDefault(t => t.FullPath == path);
            public IEnumerator<ITable> GetEnumerator() => Open.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// Has a text column and a Graphic object column. Tables built this way are the ones the
        /// collection lists, while Prices, which has only a Float column, is left out.
        /// </summary>
        private static FakeTable PointTable(string alias) => new FakeTable
        {
            Alias = alias,
            Columns = new IColumn[] { Column("Name", ColumnType.Char, 20), Column("Obj", ColumnType.Graphic, 0) }
        };

        private static FakeColumn Column(string name, ColumnType type, int width) => new FakeColumn { Name = name, Type = type, Width = width };

        #endregion

        [Fact]
        public void TablesRefreshListsPromptSelectionAndPointTablesKeepingEntries()
        {
            var catalog = new FakeCatalog();
            var stores = PointTable("Stores");
            var depots = PointTable("Depots");
            catalog.Open.AddRange(new ITable[] { stores, depots, new FakeTable { Alias = "Prices", Columns = new IColumn[] { Column("Price", ColumnType.Float, 0) } } });
            var tables = new TablesCollection(catalog);

            // Entry 0 is the placeholder prompt, followed by the open point tables in catalog
            // order.
            Assert.True(tables[0].IsFake);
            Assert.Equal(new[] { "Stores", "Depots" }, tables.Skip(1).Select(t => t.Alias));
            var storesEntry = tables[1];

            // A query on Stores becomes the selection and Depots closes. After the refresh the
            // selection entry sits at index 1, with the query as its source and Stores as its
            // base, and the Stores entry is the same object as before rather than a rebuilt one.
            catalog.Selection = new FakeTable { Alias = "Query1", TableType = TableType.Query, BaseTable = stores, Columns = stores.Columns };
            catalog.Open.Remove(depots);
            tables.Refresh(true);

            Assert.Equal(3, tables.Count);
            Assert.True(tables[1].IsSelectionTable);
            Assert.Same(catalog.Selection, tables[1].Source);
            Assert.Same(stores, tables[1].BaseTable);
            Assert.Same(storesEntry, tables[2]);

            // Clearing the selection drops its entry, which leaves only the prompt and Stores.
            catalog.Selection = null;
            tables.Refresh(true);
            Assert.Equal(new[] { true, false }, tables.Select(t => t.IsFake));
        }

        [Fact]
        public void FieldsCompareColumnsAndSetEnabledRestoresEveryEntry()
        {
            var columns = new IColumn[] { Column("Id", ColumnType.Integer, 0), Column("Name", ColumnType.Char, 20) };
            // The true argument puts the empty-field entry ahead of the columns, as the first Name
            // check shows.
            var fields = new FieldsCollection(columns, true);

            Assert.Equal(new[] { Resources.EmptyField_Text, "Id", "Name" }, fields.Select(f => f.Name));
            // IsSame is true for an equal list, but a different width or a shorter list makes it
            // false.
            Assert.True(fields.IsSame(new IColumn[] { Column("Id", ColumnType.Integer, 0), Column("Name", ColumnType.Char, 20) }));
            Assert.False(fields.IsSame(new IColumn[] { Column("Id", ColumnType.Integer, 0), Column("Name", ColumnType.Char, 30) }));
            Assert.False(fields.IsSame(columns.Take(1).ToArray()));

            // Disabling one field leaves the others on. SetEnabled then switches every entry and
            // the collection's own flag together, so SetEnabled(true) also turns Name back on.
            fields.ChangeFieldState("Name", false);
            Assert.Equal(new[] { true, true, false }, fields.Select(f => f.IsEnabled));
            fields.SetEnabled(false);
            Assert.True(fields.All(f => !f.IsEnabled) && !fields.IsEnabled);
            fields.SetEnabled(true);
            Assert.True(fields.All(f => f.IsEnabled) && fields.IsEnabled);
        }

        [Fact]
        public void SettingsKeepUnitsAndCostsAndResetToDefaults()
        {
            var settings = Settings.Default;
            settings.ResetDefaults();
            var defaultUnit = settings.DT_TRAVELBOUNDARY_UNIT;
            var defaultCosts = settings.DT_COSTS.ToArray();
            Assert.Equal(settings.Properties[nameof(Settings.DT_TRAVELBOUNDARY_UNIT_NAME)].DefaultValue, settings.DT_TRAVELBOUNDARY_UNIT_NAME);

            // The unit is stored as a plain Enum, so both a distance unit and a time unit must
            // come back from Save and Reload with their type intact. Cost slot 1 is raised by 7 on
            // each pass, and the list must stay at six entries.
            foreach (Enum unit in new Enum[] { DistanceUnit.Kilometer, TimeUnit.Second })
            {
                settings.DT_TRAVELBOUNDARY_UNIT = unit;
                settings.DT_COSTS[1] = defaultCosts[1] + 7;
                settings.Save();
                settings.Reload();
                Assert.Equal(unit, settings.DT_TRAVELBOUNDARY_UNIT);
                Assert.Equal(defaultCosts[1] + 7, settings.DT_COSTS[1]);
                Assert.Equal(6, settings.DT_COSTS.Count);
            }

            settings.ResetDefaults();
            Assert.Equal(defaultUnit, settings.DT_TRAVELBOUNDARY_UNIT);
            Assert.Equal(defaultCosts, settings.DT_COSTS);
            settings.Save();
        }

        [Fact]
        public void PalettesHoldEveryGroupInTheSizesTheZonesUseAndTheDefaultTheme()
        {
            var collections = new[] { ColorBrewerPalettes.SingleHue, ColorBrewerPalettes.MultiHue };
            foreach (var groups in collections)
            {
                // One to six zones take themes of 4 to 7 colours, looked up by name and size.
                Assert.All(groups.GroupBy(g => g.GroupName), byName => Assert.Equal(new[] { 4, 5, 6, 7 }, byName.Select(g => g.NumOfColors).OrderBy(n => n)));
                // Every group holds exactly as many colours as its NumOfColors says.
                Assert.All(groups, g => Assert.Equal(g.NumOfColors, g.Colors.Count));
            }
            var all = collections.SelectMany(g => g).ToList();
            // Ids are unique across both collections, so the id kept in DT_THEME names exactly one
            // palette.
            Assert.Equal(all.Count, all.Select(g => g.Id).Distinct().Count());
            Assert.Contains(ColorBrewerPalettes.SingleHue, g => g.Id == (string)Settings.Default.Properties[nameof(Settings.DT_THEME)].DefaultValue);
        }

        [Fact]
        public void ZoneAsksThePanelAboutItsCostAndReportsChanges()
        {
            var validated = 0;
            // The first delegate returns an error text when Cost is above 2 and an empty one
            // otherwise. The second delegate counts how often it is called.
            Validator.Init((name, value) => name == "Cost" && (double)value > 2 ? $"{value} is too far" : string.Empty, () => validated++);
            var zone = new Zone();
            Assert.False(zone.HasValidationError);

            zone.Cost = 3;
            Assert.True(zone.HasValidationError);
            Assert.Equal("3 is too far", zone.Error);
            // The per-property indexer gives the same text as Error.
            Assert.Equal(zone.Error, zone["Cost"]);
            // Assigning 3 a second time must not call the counter. The count ends at 2: once for
            // the change to 3 and once for the change to 1.
            zone.Cost = 3;
            zone.Cost = 1;
            Assert.False(zone.HasValidationError);
            Assert.Equal(2, validated);
        }

        [Fact]
        public void UnitLabelsComeFromTheResources()
        {
            foreach (Enum unit in Enum.GetValues(typeof(DistanceUnit)).Cast<Enum>().Concat(Enum.GetValues(typeof(TimeUnit)).Cast<Enum>()))
            {
                // For example, DistanceUnit.Kilometer must carry the text of the resource
                // DistanceUnit_Kilometer.
                Assert.Equal(Resources.ResourceManager.GetString($"{unit.GetType().Name}_{unit}"), unit.GetAttribute<LocalizedDescriptionAttribute>().Description);
            }
        }

        [Fact]
        public void DropTableDeletesOnlyThatTablesFiles()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // Three of the files share the base name "out" and one belongs to another table, so
            // the check shows that DropTable removes only the files with that table's base name.
            var files = new[] { "out.tab", "out.dat", "out.map", "other.tab" }.Select(f => Path.Combine(folder, f)).ToArray();
            Array.ForEach(files, f => File.WriteAllText(f, f));

            MapInfoDataAccessLibraryHelper.DropTable(files[0]);

            Assert.Equal(new[] { files[3] }, Directory.GetFiles(folder));
            // A table whose file is there can be written; one without a file has nothing to open.
            Assert.True(MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(new FakeTable { FullPath = files[3] }, out var operations));
            Assert.Equal(TableOperations.ReadWrite, operations);
            Assert.False(MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(new FakeTable { FullPath = files[0] }, out _));
            Directory.Delete(folder, true);
        }
    }
}
