using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Dorveren.MobileX.MobileService.Core.ViewModels.visit;
using Xunit;

namespace DorverenMobileX.Tests
{
    /// <summary>The jobs on a visit and its activities, through the view models and models a page calls.</summary>
    [Collection("ProtectionKey")]
    public class VisitJobTests
    {
        public VisitJobTests()
        {
            Core.Started();
        }

        private static void Idle()
        {
            for (int i = 0; i < 600 && !CommonAppCore.JobQueue.JobsEmpty; i++)
                Thread.Sleep(20);
        }

        private static T Done<T>(Action<Action<T>> step)
        {
            var done = new TaskCompletionSource<T>();
            step(r => done.TrySetResult(r));
            Assert.True(done.Task.Wait(10000), "the step did not end");
            return done.Task.Result;
        }

        // The visit as the agenda hands it on when the engineer taps it.
        private static VisitModel SelectVisit(string order)
        {
            var assignment = CommonAppCore.DataConnection.Query<Assignment>("SELECT * FROM Assignment WHERE ServiceOrderCode = ?", order).First();
            return AppCore.SelectedVisit = VisitModel.GetVisitByAssignment(assignment);
        }

        [Fact]
        public void VisitShowsItsCustomerContactActivitiesAndTexts()
        {
            var visit = SelectVisit("SO0000004");
            VisitMenuViewModel menu = null;
            Done<object>(done => (menu = new VisitMenuViewModel(() => done(null))).Initialize(visit));
            Assert.Equal("Baker Dairy", menu.ModelInstance.AddressName);
            Assert.Equal("Ms. Jane Baker", menu.ModelInstance.SoldToContactTitleAndFullName);

            VisitActivityListViewModel activities = null;
            Done<object>(done => (activities = new VisitActivityListViewModel(() => done(null))).Initialize(visit));
            Assert.Equal("Repair cooling", activities.VisitAssignments.Single().Assignment.ActivityDescription);

            var texts = new VisitTextsViewModel();
            texts.Initialize(visit.ServiceOrderCode, visit.ActivityLineNumber, visit.AssignmentLineNumber, true, false);
            Idle();
            Assert.Equal("Cooling unit stops at night.", texts.ServiceOrderTextsViewModel.ModelInstance.OrderText);
            Assert.Equal("Check the compressor first.", texts.ActivityTextsViewModels.Single().ModelInstance.ActivityText);
        }
    }
}
