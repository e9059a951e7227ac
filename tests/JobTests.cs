/*
 * Checks each search the example offers against hand-worked expectations over the example's week.
 * It covers earliest time, priorities, staff and weekday limits, the public single searches, the
 * batch searches, one template model used directly, and that settings and logging reach the
 * engine. Each test builds fresh searches and configurations but uses the fields' clinic, study
 * set and staff requirement. xUnit creates those anew for each test, because it makes a new class
 * instance per test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Example;
using log4net.Appender;
using log4net.Config;
using Scheduling.DataModel.SearchDM;
using SchedulingDataModel.DataModel;
using SchedulingDataModel.DataModel.SearchDM;
using Velneto.RISr2.Configuration;
using Xunit;
using static Example.Program;

namespace Scheduling.Tests
{
    /// <summary>
    /// One test per job, run over the example's week through the example's caller.
    /// </summary>
    public class JobTests
    {
        private readonly Clinic mClinic = Week();
        private readonly DataSet mBoth = Clinic.Studies(new[] { Head, Chest });
        /// <summary>
        /// Requirement key 1 matches SPS_ID 1, the Head row, so allocations are read at key 1.
        /// </summary>
        private readonly List<ResourceRequirement> mStaff = new List<ResourceRequirement> { StaffFor(1, Head, 501, 502) };

        /// <summary>
        /// Day offset from Monday plus a time, so At(1, 13, 15) is Tuesday 13:15.
        /// </summary>
        public static DateTime At(int day, int hour, int minute = 0)
        {
            return Monday.AddDays(day).AddHours(hour).AddMinutes(minute);
        }

        [Fact]
        public void EarliestTimeSearchPlacesStudiesBackToBackOrEachOnItsEarliestModality()
        {
            // Consecutive: both studies on CT 1. Head starts at 09:30, after the patient's own
            // exam that starts at 09:00, and Chest follows at 10:00.
            List<ScheduleAptItem> consecutive = Search(mClinic, mBoth, Settings(), false, false, true)[0];
            // Non-consecutive: Chest alone takes CT 2 at its 08:00 opening, ahead of Head.
            List<ScheduleAptItem> nonConsecutive = Search(mClinic, mBoth, Settings(), false, false, false)[0];

            Assert.Equal(new[] { At(0, 9, 30), At(0, 10) }, consecutive.Select(a => a.StartTime));
            Assert.Equal(new decimal[] { 1, 1 }, consecutive.Select(a => a.Modality));
            Assert.Equal(new[] { At(0, 9, 30), At(0, 8) }, nonConsecutive.Select(a => a.StartTime));
            Assert.Equal(new decimal[] { 1, 2 }, nonConsecutive.Select(a => a.Modality));
        }

        [Fact]
        public void ModalityPrioritySearchPrefersTheBestSummedPriorityOverAnEarlierSlot()
        {
            // CT 3's summed priority of 2 beats CT 1's 4, so all three proposals use CT 3. The
            // first starts at CT 3's 10:00 opening even though CT 1 has earlier slots.
            List<List<ScheduleAptItem>> results = Search(mClinic, mBoth, Settings(), true, false, false);

            Assert.Equal(3, results.Count);
            Assert.All(results, proposal => Assert.Equal(new decimal[] { 3, 3 }, proposal.Select(a => a.Modality)));
            Assert.Equal(At(0, 10), results[0][0].StartTime);
        }

        [Fact]
        public void ResourcePrioritySearchAllocatesTheBestStaffFirst()
        {
            // 502 has priority 1 against 501's 2. Its first result is at 13:30, after its booking
            // that starts at 12:00, rather than a morning slot with 501.
            List<List<ScheduleAptItem>> results = Search(mClinic, mBoth, Settings(), false, true, false, staff: mStaff);

            Assert.Equal(3, results.Count);
            Assert.All(results, proposal => Assert.Equal(502, proposal[0].SelectedResourceAllocation[1]));
            Assert.Equal(At(0, 13, 30), results[0][0].StartTime);
        }

        [Fact]
        public void ModalityAndResourcePrioritySearchTakesBothPriorities()
        {
            // With both priorities, Head keeps staff 502 and Chest goes to CT 2, its best-priority
            // modality.
            List<List<ScheduleAptItem>> results = Search(mClinic, mBoth, Settings(), true, true, false, staff: mStaff);

            Assert.NotEmpty(results);
            Assert.All(results, proposal => Assert.Equal(502, proposal[0].SelectedResourceAllocation[1]));
            Assert.All(results, proposal => Assert.Equal(2, proposal[1].Modality));
        }

        [Fact]
        public void SearchesHonourStaffRequirementsAndWeekdaySettings()
        {
            // Tuesday only, 13:00 to 15:00; the Monday date of the bounds does not stop Tuesday
            // results.
            Dictionary<DayOfWeek, DateTime[]> tuesdayAfternoon = new Dictionary<DayOfWeek, DateTime[]> { { DayOfWeek.Tuesday, new[] { At(0, 13), At(0, 15) } } };

            List<List<ScheduleAptItem>> results = Search(mClinic, Clinic.Studies(new[] { Head }), Settings(), false, false, false, staff: mStaff, weekdays: tuesdayAfternoon);

            // Three results, the configured maximum, 15 minutes apart like the configured search
            // interval, and all staffed by 502, the only one working afternoons.
            Assert.Equal(new[] { At(1, 13), At(1, 13, 15), At(1, 13, 30) }, results.Select(r => r[0].StartTime));
            Assert.All(results, proposal => Assert.Equal(502, proposal[0].SelectedResourceAllocation[1]));
        }

        [Fact]
        public void PublicSingleSearchesSearchTheGivenModalities()
        {
            ClinicFullSearch search = new ClinicFullSearch(mClinic, mBoth, false, Settings());
            SearchDataSets dataSets = Clinic.DataSets(mBoth);

            // Restricted to CT 3: Head at its 10:00 opening, then Chest at 10:30.
            List<ScheduleAptItem> single = search.SearchSingle(AllowedIndicators, At(0, 8), At(0, 18), 0, 0, 1, dataSets, null, new List<ResourceRequirement>(),
                new List<decimal>(), new List<ScheduleAptItem>(), null, new decimal[] { 3 }, new PostFilterCacheHelper());
            // Over CT 1 and CT 2, Head is expected on CT 1 at 09:00 and Chest on CT 2 at 08:00.
            List<ScheduleAptItem> nonConsecutive = search.SearchSingleNonConsecutive(AllowedIndicators, At(0, 8), At(0, 18), 0, 0, 1, dataSets, null,
                new List<ResourceRequirement>(), new List<decimal>(), new List<ScheduleAptItem>(), null, new decimal[] { 1, 2 }, new PostFilterCacheHelper());

            Assert.Equal(new[] { At(0, 10), At(0, 10, 30) }, single.Select(a => a.StartTime));
            Assert.Equal(new decimal[] { 3, 3 }, single.Select(a => a.Modality));
            Assert.Equal(new[] { At(0, 9), At(0, 8) }, nonConsecutive.Select(a => a.StartTime));
            // Built for two chest studies but searched with the head-and-chest set and no modality
            // list; both results land on CT 1.
            ClinicFullSearch builtForChests = new ClinicFullSearch(mClinic, Clinic.Studies(new[] { Chest, Chest }), false, Settings());
            Assert.Equal(new decimal[] { 1, 1 }, builtForChests.SearchSingle(AllowedIndicators, At(0, 8), At(0, 18), 0, 0, 1, dataSets, null, new List<ResourceRequirement>(),
                new List<decimal>(), new List<ScheduleAptItem>(), null, null, new PostFilterCacheHelper()).Select(a => a.Modality));
        }

        [Fact]
        public void BatchSearchesListTheSlotsOfEachModalityAndSearchMultiForBatchMatchesSearchMulti()
        {
            ClinicBatchFullSearch batch = new ClinicBatchFullSearch(mClinic, new List<decimal> { 1, 3 }, Head, Settings());
            // Expected: CT 1 at 09:00 and 09:30, then CT 3 at 10:00 and 10:30.
            List<ScheduleAptItem> slots = batch.SearchBatch(AllowedIndicators, At(0, 8), At(0, 18), 30, 2, 0, 0, 1, null, null);
            ClinicFullSearch search = new ClinicFullSearch(mClinic, mBoth, false, Settings());
            // From 08:05, SearchMultiForBatch must give the same proposals as SearchMulti,
            // compared by their string forms.
            List<List<ScheduleAptItem>> forBatch = search.SearchMultiForBatch(AllowedIndicators, At(0, 8, 5), At(0, 18), 0, 0, 1, null, null, mBoth, null, null, null, null, Settings());
            ClinicFullSearch multi = new ClinicFullSearch(mClinic, mBoth, false, Settings());
            List<List<ScheduleAptItem>> expected = multi.SearchMulti(AllowedIndicators, At(0, 8, 5), At(0, 18), 0, 0, 1, Clinic.DataSets(mBoth), null, null, 0, false, false);

            Assert.Equal(new[] { At(0, 9), At(0, 9, 30), At(0, 10), At(0, 10, 30) }, slots.Select(s => s.StartTime));
            Assert.Equal(new decimal[] { 1, 1, 3, 3 }, slots.Select(s => s.Modality));
            Assert.Equal(3, forBatch.Count);
            Assert.Equal(expected.Select(p => p.Select(a => a.ToString())), forBatch.Select(p => p.Select(a => a.ToString())));
        }

        [Fact]
        public void TemplateSearchFindsTheFirstFreeOpenSlot()
        {
            // Signatures for CT 1 on Monday only.
            Dictionary<DateTime, Dictionary<decimal, string>> signatures = mClinic.Signatures(At(0, 0), At(0, 18), new decimal[] { 1 });
            ModalityTemplateDM dm = new ClinicModalityTemplateAdapter(mClinic).GetSearchDM(At(0, 0), At(0, 18), 0, Head, 1, 0, null, signatures, Settings(), null);
            int duration = 30, bookings, preparation = 0;

            // The first free open start from 07:00 is 09:00: the band is closed before 08:00, and
            // CT 1's booking starts at 08:00.
            Suggestion single = dm.SearchSingle(AllowedIndicators, At(0, 7), At(0, 18), ref duration, 1, out bookings, false, DateTime.MinValue, 0, ref preparation);
            List<ScheduleAptItem> multi = dm.SearchMulti(AllowedIndicators, At(0, 7), At(0, 18), 30, 60, 20, 1, Head, 1);

            Assert.Equal(At(0, 9), single.SuggestionTime);
            Assert.Equal(60, dm.CheckInSignature(At(0, 8), 30, 1, out bookings));
            Assert.Equal(7, multi.Count);
            Assert.Equal(At(0, 15), multi.Last().StartTime);
        }

        [Fact]
        public void SearchReadsItsSettingsAndLogsThroughLog4net()
        {
            MemoryAppender appender = new MemoryAppender();
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(FullSearch).Assembly), appender);
            Dictionary<string, string> settings = SettingsByName();
            // A single result shows that the setting is read from this configuration.
            settings["SearchMaxResults"] = "1";

            List<List<ScheduleAptItem>> results = Search(mClinic, mBoth, new SystemConfiguration(settings), false, false, true, start: At(0, 8, 5));

            Assert.Single(results);
            // The engine logs under the Scheduling.FullSearch logger, with the search start in one
            // of its messages.
            Assert.Contains(appender.GetEvents(), e => e.LoggerName == "Scheduling.FullSearch" && e.RenderedMessage.Contains("SearchStartDate = " + At(0, 8, 5)));
            Assert.EndsWith("SubsetPersonKeys = ", new ResourceRequirement().ToString());
        }
    }
}
