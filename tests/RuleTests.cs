/*
 * xUnit tests that pin down the scheduling search rules by driving the search with small fixtures
 * and checking the start times, modalities and staff allocations it proposes. Most tests take the
 * Week clinic, add bookings, staff or offer flags to it, then run Search or
 * ClinicFullSearch.SearchMulti. Two tests call SearchHelper directly with hand-built byte
 * signatures and indicator bands. xUnit builds a new RuleTests instance for every test, so changes
 * one test makes to mClinic never reach another test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Example;
using Scheduling.DataModel.SearchDM;
using SchedulingDataModel.DataModel;
using Velneto.RISr2.Configuration;
using Xunit;
using static Example.Program;
using static Scheduling.Tests.JobTests;

namespace Scheduling.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Every test gets its own copy of these fields, because xUnit creates a fresh instance per
        /// test, so tests can change the clinic freely.
        /// </summary>
        private readonly Clinic mClinic = Week();
        private readonly DataSet mHead = Clinic.Studies(new[] { Head });
        private readonly DataSet mBoth = Clinic.Studies(new[] { Head, Chest });

        private static SystemConfiguration Settings(string name, string value)
        {
            // The other settings come from SettingsByName; only the named key is overwritten or
            // added, so a test differs from the usual configuration by exactly one value.
            Dictionary<string, string> settings = SettingsByName();
            settings[name] = value;
            return new SystemConfiguration(settings);
        }

        /// <summary>
        /// One modality, open 08:00-16:00 every day and booked Monday 08:00-13:00, that takes only the head study.
        /// </summary>
        private static Clinic BookedMorning()
        {
            Clinic clinic = new Clinic();
            AddModality(clinic, 1, "CT 1", 1, 8, 16, new Dictionary<decimal, Offer> { { Head, new Offer { Template = 100, Priority = 1 } } });
            clinic.Durations[Head] = 30;
            // The second argument is in minutes: 300 minutes from 08:00 ends at 13:00, which
            // matches the booked morning in the summary.
            clinic.Bookings[1] = new List<Schedule_Item> { new Schedule_Item(At(0, 8), 300, 1) };
            return clinic;
        }

        /// <summary>
        /// The first search finds 09:30. Once the patient's bookings are cleared, 09:00 is free, so
        /// the patient's existing booking is what kept 09:00 out of the first result.
        /// </summary>
        [Fact]
        public void ThePatientsBookedExamIsSkipped()
        {
            Assert.Equal(At(0, 9, 30), Search(mClinic, mHead, Program.Settings(), false, false, false)[0][0].StartTime);
            mClinic.PatientBookings.Clear();
            Assert.Equal(At(0, 9), Search(mClinic, mHead, Program.Settings(), false, false, false)[0][0].StartTime);
        }

        [Fact]
        public void AStaffBookingMovesTheSlotOrTheFreeStaffMemberIsAllocated()
        {
            List<ResourceRequirement> only501 = new List<ResourceRequirement> { StaffFor(1, Head, 501) };
            // With only staff 501 allowed, a start from 10:00 moves to 11:00.
            List<ScheduleAptItem> moved = Search(mClinic, mHead, Program.Settings(), false, false, false, staff: only501, start: At(0, 10))[0];
            // Staff 502 needs open hours before it can be allocated. 08:00 to 16:00 covers the
            // 10:00 slot that 501 cannot take.
            mClinic.OpenHours[502] = new[] { TimeSpan.FromHours(8), TimeSpan.FromHours(16) };
            List<ResourceRequirement> either = new List<ResourceRequirement> { StaffFor(1, Head, 501, 502) };
            List<ScheduleAptItem> other = Search(mClinic, mHead, Program.Settings(), false, false, false, staff: either, start: At(0, 10))[0];

            Assert.Equal(At(0, 11), moved[0].StartTime);
            Assert.Equal(501, moved[0].SelectedResourceAllocation[1]);
            Assert.Equal(At(0, 10), other[0].StartTime);
            Assert.Equal(502, other[0].SelectedResourceAllocation[1]);
            // SearchMulti is called directly with the same only501 requirement and still lands on
            // 11:00, so this entry point also honours the staff booking.
            ClinicFullSearch overbooking = new ClinicFullSearch(mClinic, mHead, false, Program.Settings());
            Assert.Equal(At(0, 11), overbooking.SearchMulti(AllowedIndicators, At(0, 10), At(4, 18), 0, 0, 2, Clinic.DataSets(mHead), null, only501, Patient, false, false)[0][0].StartTime);
        }

        [Fact]
        public void StaffOfAnotherLocationAreNotAllocated()
        {
            List<ResourceRequirement> staff = new List<ResourceRequirement> { StaffFor(1, Head, 501, 502) };

            List<List<ScheduleAptItem>> results = Search(mClinic, mHead, Program.Settings(), false, false, false, staff: staff);

            // Staff 501 or 502 is required, and no proposal may use modality 3.
            Assert.All(results, proposal => Assert.NotEqual(3, proposal[0].Modality));
        }

        [Fact]
        public void StaffPrunedAtOneModalityStayAvailableAtTheNextInThePrioritySearches()
        {
            // CT 1 ranks Chest above Head, and CT 3 offers Head at priority 1 from 10:00. Both
            // staff members work only from 08:00 to 16:00. The expected 08:00 head slot therefore
            // has to keep 501 and 502 usable for the chest study right after it on the same
            // modality.
            Clinic clinic = new Clinic();
            AddModality(clinic, 1, "CT 1", 1, 8, 16, new Dictionary<decimal, Offer> {
                { Head, new Offer { Template = 100, Priority = 2 } }, { Chest, new Offer { Template = 101, Priority = 1 } } });
            AddModality(clinic, 3, "CT 3", 2, 10, 18, new Dictionary<decimal, Offer> { { Head, new Offer { Template = 103, Priority = 1 } } });
            clinic.Durations[Head] = 30;
            clinic.Durations[Chest] = 20;
            AddStaff(clinic, 501, 1, 8, 16, 1);
            AddStaff(clinic, 502, 1, 8, 16, 1);

            foreach (bool resourcePriority in new[] { false, true })
            {
                List<ScheduleAptItem> proposal = Search(clinic, mBoth, Program.Settings(), true, resourcePriority, false,
                    staff: new List<ResourceRequirement> { StaffFor(1, Head, 501, 502) }, end: At(0, 18))[0];

                // Head takes 30 minutes, so the chest study follows on CT 1 at 08:30 in both modes
                // of the resource-priority flag.
                Assert.Equal(new[] { At(0, 8), At(0, 8, 30) }, proposal.Select(a => a.StartTime));
                Assert.Equal(new decimal[] { 1, 1 }, proposal.Select(a => a.Modality));
            }
        }

        [Fact]
        public void EachStudyOfOneCodeKeepsItsOwnStaffInThePrioritySearches()
        {
            // The last two arguments are one day and four days in minutes. The expected second
            // start, three days after the first, falls between them.
            DataSet series = Clinic.Studies(new[] { Head, Head }, 1440, 4 * 1440);

            // The three flag pairs cover every combination of the two priority switches except the
            // plain earliest search.
            foreach (bool[] flags in new[] { new[] { true, false }, new[] { false, true }, new[] { true, true } })
            {
                // Both items of the series require staff 501. The assertion reads each allocation
                // by the item's own SPS_ID, so each study must keep its own entry.
                List<ResourceRequirement> staff = new List<ResourceRequirement> { StaffFor(1, Head, 501), StaffFor(2, Head, 501) };
                List<ScheduleAptItem> proposal = Search(mClinic, series, Program.Settings(), flags[0], flags[1], false, staff: staff, start: At(4, 8), end: At(4, 18))[0];

                Assert.Equal(new[] { At(4, 8), At(7, 8) }, proposal.Select(a => a.StartTime));
                Assert.All(proposal, a => Assert.Equal(501, a.SelectedResourceAllocation[a.SPS_ID]));
            }
        }

        [Fact]
        public void ASeriesKeepsItsGapAndSkipsTheWeekend()
        {
            DataSet series = Clinic.Studies(new[] { Head, Head }, 1440, 4 * 1440);

            // Day 4 at 08:00 is requested, and the second study is expected on day 7 at 08:00,
            // three days later.
            List<ScheduleAptItem> proposal = Search(mClinic, series, Program.Settings(), false, false, false, start: At(4, 8), end: At(4, 18))[0];

            Assert.Equal(At(4, 8), proposal[0].StartTime);
            Assert.Equal(At(7, 8), proposal[1].StartTime);
            Assert.Equal(new decimal[] { 1, 2 }, proposal.Select(a => a.Sequence_ID));
        }

        [Fact]
        public void ASeriesPastTheRequestedEndHonoursTheBookingsThere()
        {
            DataSet series = Clinic.Studies(new[] { Head, Head }, 1440, 4 * 1440);
            // A separate Week clinic holds the staff booking, so the modality bookings below
            // affect only mClinic and the two effects are checked apart.
            Clinic staffBooked = Week();
            // Day 7 lies past the requested end of day 4 at 18:00. Staff 501 is busy there from
            // 08:00 for 180 minutes, until 11:00, which is the start expected for staffMoved.
            staffBooked.Bookings[501].Add(new Schedule_Item(At(7, 8), 180, 0));
            // Modalities 1 and 3 are both booked from 08:00 for 240 minutes on day 7, so the
            // second study cannot start before 12:00 on either.
            mClinic.Bookings[1].Add(new Schedule_Item(At(7, 8), 240, 1));
            mClinic.Bookings[3] = new List<Schedule_Item> { new Schedule_Item(At(7, 8), 240, 3) };
            List<ResourceRequirement> staff = new List<ResourceRequirement> { StaffFor(1, Head, 501), StaffFor(2, Head, 501) };

            List<ScheduleAptItem> modalityBooked = Search(mClinic, series, Program.Settings(), false, true, false, start: At(4, 8), end: At(4, 18))[0];
            List<ScheduleAptItem> staffMoved = Search(staffBooked, series, Program.Settings(), false, false, false, staff: staff, start: At(4, 8), end: At(4, 18))[0];

            Assert.Equal(At(7, 12), modalityBooked[1].StartTime);
            Assert.Equal(1, modalityBooked[1].Modality);
            Assert.Equal(At(7, 11), staffMoved[1].StartTime);
        }

        [Fact]
        public void AllowedBookingTimeSpanGapKeepsTheStudiesClose()
        {
            // The gap setting is 10. The assertion accepts a second start from 30 minutes before
            // the first study's start to 30 minutes after its end.
            List<List<ScheduleAptItem>> results = Search(mClinic, mBoth, Settings("AllowedBookingTimeSpanGap", "10"), false, false, false);

            Assert.NotEmpty(results);
            Assert.All(results, proposal => Assert.InRange(proposal[1].StartTime, proposal[0].StartTime.AddMinutes(-30), proposal[0].EndTime.AddMinutes(30)));
        }

        [Fact]
        public void SearchMaxResultsOfMinusOneListsEverySlotInEveryStrategy()
        {
            // A value of -1 makes every strategy list all slots up to 12:00 instead of stopping at
            // a limit.
            SystemConfiguration conf = Settings("SearchMaxResults", "-1");
            List<List<ScheduleAptItem>> earliest = Search(mClinic, mHead, conf, false, false, false, end: At(0, 12));
            List<List<ScheduleAptItem>> resource = Search(mClinic, mHead, conf, false, true, false, end: At(0, 12));
            List<List<ScheduleAptItem>> both = Search(mClinic, mHead, conf, true, true, false, end: At(0, 12));

            Assert.Equal(10, earliest.Count);
            Assert.Equal(earliest.Select(p => p[0].StartTime), resource.Select(p => p[0].StartTime));
            // With both priority switches on, the list holds the 10 earliest slots plus 8 more.
            Assert.Equal(10 + 8, both.Count);
        }

        [Fact]
        public void StartIsRoundedUpToTheIncrementUnlessKeptAsGiven()
        {
            DataSet chest = Clinic.Studies(new[] { Chest });
            ClinicFullSearch search = new ClinicFullSearch(mClinic, chest, false, Program.Settings());

            // The trailing true keeps the 08:05 start as given.
            List<List<ScheduleAptItem>> kept = search.SearchMulti(AllowedIndicators, At(0, 8, 5), At(0, 18), 0, 0, 1, Clinic.DataSets(chest), null, null, 0, false, false, true);

            // The default search rounds 08:05 up to 08:15.
            Assert.Equal(At(0, 8, 15), Search(mClinic, chest, Program.Settings(), false, false, false, start: At(0, 8, 5))[0][0].StartTime);
            Assert.Equal(At(0, 8, 5), kept[0][0].StartTime);
        }

        [Fact]
        public void ManualOnlyModalitiesAreLeftOutUnlessIncluded()
        {
            // The chest offer on modality 2 becomes manual-only. The default search falls back to
            // modality 1, and the flag set below brings modality 2 back.
            mClinic.Offers[2][Chest].ManualOnly = true;
            DataSet chest = Clinic.Studies(new[] { Chest });
            ClinicFullSearch search = new ClinicFullSearch(mClinic, chest, false, Program.Settings()) { IncludeManualOnlyModalities = true };

            List<List<ScheduleAptItem>> included = search.SearchMulti(AllowedIndicators, At(0, 8), At(0, 18), 0, 0, 1, Clinic.DataSets(chest), null, null, 0, false, false);

            Assert.Equal(1, Search(mClinic, chest, Program.Settings(), false, false, false)[0][0].Modality);
            Assert.Equal(2, included[0][0].Modality);
        }

        [Fact]
        public void TheOtherStudyOrderIsTriedOnAModalityWithSeveralTemplates()
        {
            // Staff 503 is added with zero hours and then opened from 09:20 to 10:00 only, so a
            // head study that needs 503 cannot start before 09:20.
            AddStaff(mClinic, 503, 1, 0, 0, 1);
            mClinic.OpenHours[503] = new[] { new TimeSpan(9, 20, 0), TimeSpan.FromHours(10) };
            List<ResourceRequirement> staff = new List<ResourceRequirement> { StaffFor(1, Head, 503) };

            // On day 1 the chest study is placed first at 09:00, and head follows at 09:20 when
            // 503 becomes free.
            List<ScheduleAptItem> proposal = Search(mClinic, mBoth, Program.Settings(), false, false, true, staff: staff, start: At(1, 9))[0];
            // Once Chest shares Head's template 100, the reversed order is not tried. The first
            // item waits for 503 and starts at 09:20.
            mClinic.Offers[1][Chest].Template = 100;
            List<ScheduleAptItem> oneTemplate = Search(mClinic, mBoth, Program.Settings(), false, false, true, staff: staff, start: At(1, 9))[0];

            Assert.Equal(new[] { Chest, Head }, proposal.Select(a => a.SPS_Code_Key));
            Assert.Equal(new[] { At(1, 9), At(1, 9, 20) }, proposal.Select(a => a.StartTime));
            Assert.Equal(At(1, 9, 20), oneTemplate[0].StartTime);
        }

        [Fact]
        public void SameFacilityKeepsEachProposalInOneFacility()
        {
            // Modality 1 is booked from 09:00 for 180 minutes. The default proposal mixes
            // modalities 3 and 2, while the same-facility flag makes all modalities of one
            // proposal map to a single facility.
            mClinic.Bookings[1].Add(new Schedule_Item(At(0, 9), 180, 1));

            List<ScheduleAptItem> mixed = Search(mClinic, mBoth, Program.Settings(), false, false, false)[0];
            List<List<ScheduleAptItem>> sameFacility = Search(mClinic, mBoth, Program.Settings(), false, false, false, true);

            Assert.Equal(new decimal[] { 3, 2 }, mixed.Select(a => a.Modality));
            Assert.All(sameFacility, proposal => Assert.Single(proposal.Select(a => mClinic.Facilities[a.Modality]).Distinct()));
        }

        [Fact]
        public void PrioritySearchesStopAtTheRequestedEndButSearchEarlierDaysToTheirEnd()
        {
            // CT 1 is booked until 13:00, so an end of 12:00 on day 0 leaves no slot in any mode.
            Clinic clinic = BookedMorning();
            DataSet head = Clinic.Studies(new[] { Head });

            foreach (bool[] flags in new[] { new[] { false, false }, new[] { true, false }, new[] { false, true }, new[] { true, true } })
            {
                Assert.Empty(Search(clinic, head, Program.Settings(), flags[0], flags[1], false, end: At(0, 12)));
                // An end of 07:00 on day 1 still lets every mode search day 0 to its close and
                // find 13:00.
                Assert.Equal(At(0, 13), Search(clinic, head, Program.Settings(), flags[0], flags[1], false, end: At(1, 7))[0][0].StartTime);
            }
        }

        [Fact]
        public void ALowerPriorityGroupIsSearchedWhenTheBestHasNoSlotOnTheLastDay()
        {
            // Modality 3 is booked from 10:00 for 480 minutes, until 18:00, so with priority on
            // the proposal falls back to modalities 1 and 2.
            mClinic.Bookings[3] = new List<Schedule_Item> { new Schedule_Item(At(0, 10), 480, 3) };

            List<List<ScheduleAptItem>> results = Search(mClinic, mBoth, Program.Settings(), true, false, false, end: At(0, 18));

            Assert.NotEmpty(results);
            Assert.Equal(new decimal[] { 1, 2 }, results[0].Select(a => a.Modality));
        }

        [Fact]
        public void AStudyRightAfterAnotherOnItsModalityLosesTheShorterPreparationTime()
        {
            // CT 1 takes only chest and is booked from 08:00 to 09:00, which pushes both studies
            // onto CT 2.
            Clinic clinic = new Clinic();
            AddModality(clinic, 1, "CT 1", 1, 8, 16, new Dictionary<decimal, Offer> { { Chest, new Offer { Template = 101, Priority = 1 } } });
            AddModality(clinic, 2, "CT 2", 1, 8, 16, new Dictionary<decimal, Offer> {
                { Head, new Offer { Template = 100, Priority = 1 } }, { Chest, new Offer { Template = 102, Priority = 1 } } });
            clinic.Durations[Head] = 30;
            clinic.Durations[Chest] = 20;
            clinic.PreparationTimes[Head] = 5;
            clinic.PreparationTimes[Chest] = 10;
            clinic.Bookings[1] = new List<Schedule_Item> { new Schedule_Item(At(0, 8), 60, 1) };

            foreach (bool resourcePriority in new[] { false, true })
            {
                List<ScheduleAptItem> proposal = Search(clinic, mBoth, Program.Settings(), false, resourcePriority, false, end: At(0, 12))[0];

                Assert.Equal(new[] { At(0, 8), At(0, 8, 30) }, proposal.Select(a => a.StartTime));
                // The chest study lasts 15 minutes, from 08:30 to 08:45. That is its 20-minute
                // duration less the 5-minute head preparation time, the shorter of the two, in
                // both modes.
                Assert.Equal(At(0, 8, 45), proposal[1].EndTime);
            }
        }

        [Fact]
        public void CheckInSignatureClearsTheWholeBookedRun()
        {
            int bookings;

            // The booked run covers indices 2 to 4. With the last input set to 2, the shift is 5,
            // the first index past the run, and bookings reports 2.
            int shift = SearchHelper.CheckInSignature(new byte[] { 0, 0, 2, 2, 2, 0, 0, 0 }, At(0, 0), At(0, 0), 4, 2, out bookings);

            Assert.Equal(5, shift);
            Assert.Equal(2, bookings);
            // The same signature with 3 as the last input gives a shift of 0.
            Assert.Equal(0, SearchHelper.CheckInSignature(new byte[] { 0, 0, 2, 2, 2, 0, 0, 0 }, At(0, 0), At(0, 0), 4, 3, out bookings));
            // Start times 5 minutes apart with 4 as the third argument throw an ArgumentException.
            Assert.Throws<ArgumentException>(() => SearchHelper.CheckInSignature(new byte[8], At(0, 0), At(0, 0, 5), 4, 1, out bookings));
            // Start times 4 minutes apart are accepted and give a shift of 0 on an empty
            // signature.
            Assert.Equal(0, SearchHelper.CheckInSignature(new byte[8], At(0, 0), At(0, 0, 4), 4, 1, out bookings));
            // A run that reaches the end of the array gives a shift of 8, the array length.
            Assert.Equal(8, SearchHelper.CheckInSignature(new byte[] { 0, 0, 2, 2, 2, 2, 2, 2 }, At(0, 0), At(0, 0), 4, 2, out bookings));
        }

        [Fact]
        public void AStudyDoesNotSpanABandWhoseIndicatorIsNotAllowed()
        {
            // The bands are 08:00 to 09:00 with indicator 1, 09:00 to 09:30 with indicator 2, and
            // 09:30 to 12:00 with indicator 1.
            List<ScheduleAvailibiltyIndicator> bands = new List<ScheduleAvailibiltyIndicator>
            {
                new ScheduleAvailibiltyIndicator { StartTime = At(0, 8), EndTime = At(0, 9), Availibility_Indicator = 1 },
                new ScheduleAvailibiltyIndicator { StartTime = At(0, 9), EndTime = At(0, 9, 30), Availibility_Indicator = 2 },
                new ScheduleAvailibiltyIndicator { StartTime = At(0, 9, 30), EndTime = At(0, 12), Availibility_Indicator = 1 }
            };
            // Both values are passed by ref, so the same variables are used again by the later
            // calls.
            int duration = 90, preparation = 0;

            // With only indicator 1 allowed, 90 minutes cannot cross the 09:00 band. The first fit
            // starts at 09:30 and ends at 11:00.
            Assert.Equal(At(0, 9, 30), SearchHelper.SearchInIndicators(bands, new List<int> { 1 }, At(0, 8), At(0, 12), ref duration, true, false, DateTime.MinValue, 0, 5, ref preparation));
            Assert.Equal(At(0, 8), SearchHelper.SearchInIndicators(bands, new List<int> { 1, 2 }, At(0, 8), At(0, 12), ref duration, true, false, DateTime.MinValue, 0, 5, ref preparation));
            // With the fifth argument false, 08:00 is returned even though only indicator 1 is
            // allowed.
            Assert.Equal(At(0, 8), SearchHelper.SearchInIndicators(bands, new List<int> { 1 }, At(0, 8), At(0, 12), ref duration, false, false, DateTime.MinValue, 0, 5, ref preparation));
            // From 11:00, 90 minutes would run past the 12:00 window end, so MinValue comes back.
            Assert.Equal(DateTime.MinValue, SearchHelper.SearchInIndicators(bands, new List<int> { 1 }, At(0, 11), At(0, 12), ref duration, true, false, DateTime.MinValue, 0, 5, ref preparation));

            // Each triple is start minute, end minute and indicator for day 0. Indicator 2 covers
            // 12:00 to 12:30, indicator 3 covers 12:30 to 13:30, and indicator 1 covers 08:00 to
            // 12:00 and 13:30 to 16:00.
            List<ScheduleAvailibiltyIndicator> day = new[] { new[] { 0, 480, 0 }, new[] { 480, 720, 1 }, new[] { 720, 750, 2 }, new[] { 750, 810, 3 }, new[] { 810, 960, 1 }, new[] { 960, 1440, 0 } }
                .Select(b => new ScheduleAvailibiltyIndicator { StartTime = At(0, 0, b[0]), EndTime = At(0, 0, b[1]), Availibility_Indicator = b[2] }).ToList();
            // The lambda fixes the 18:00 window end and the flags. minutes is the lambda's own
            // parameter, so each call passes its duration by ref without touching other calls.
            Func<int, int[], DateTime, DateTime> first = (minutes, allowed, from) =>
                SearchHelper.SearchInIndicators(day, allowed.ToList(), from, At(0, 18), ref minutes, true, false, DateTime.MinValue, 0, 5, ref preparation);

            // Thirty minutes from 15:30 ends exactly at 16:00, where indicator 0 begins, so it
            // fits. Thirty-one minutes does not fit and returns MinValue.
            Assert.Equal(At(0, 15, 30), first(30, new[] { 1 }, At(0, 15, 30)));
            Assert.Equal(DateTime.MinValue, first(31, new[] { 1 }, At(0, 15, 30)));
            // From 11:45, sixty minutes would reach into the indicator 3 band at 12:30, so the
            // next start is 13:30.
            Assert.Equal(At(0, 13, 30), first(60, new[] { 1, 2 }, At(0, 11, 45)));
            // From 11:15, sixty minutes spans only indicators 1 and 2 and ends at 12:15, so it
            // stays at 11:15.
            Assert.Equal(At(0, 11, 15), first(60, new[] { 1, 2 }, At(0, 11, 15)));
        }
    }
}
