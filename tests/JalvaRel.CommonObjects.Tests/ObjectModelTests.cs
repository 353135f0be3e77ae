/*
 * Exercises the object model against the in-memory SiteAdapter: the site tree and its devices
 * loaded through DataSourceAdapter.Current, setpoints and virtual devices, the merging of message
 * states in MessageList, and the device and object filters of LocalRoleManager. The static
 * DataSourceAdapter.Current and LocalRoleManager.UserManagers are shared between tests, so each
 * test that needs them sets or clears them first; the assembly runs its tests one at a time, so
 * this setup cannot race another test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.CommonObjects;
using Xunit;

namespace JalvaRel.CommonObjects.Tests
{
    public class ObjectModelTests
    {
        [Fact]
        public void SiteTreeLoadsLazilyThroughTheCurrentAdapter()
        {
            var adapter = new SiteAdapter();
            DataSourceAdapter.Current = adapter;
            // Single() holds because SiteAdapter.GetRootObjects returns one root, the Site object
            // with id 1.
            var root = DataSourceAdapter.Current.GetRootObjects().Single();

            // Device 10 sits on SubA, 11 on Cell under SubA, and 12 on SubB, so GetInternalDevices
            // must collect devices from the whole subtree and not just the root's own. The sort
            // keeps the check independent of the walk order.
            Assert.Equal(new long[] { 10, 11, 12 }, root.GetInternalDevices().Select(d => d.Id).OrderBy(i => i));
            // A matching object hides nested objects of the same type.
            Assert.Equal(new[] { "SubA", "SubB" }, root.GetByType("SUBSTATION").Select(o => o.Name).OrderBy(n => n));
            // 1102 is device 11's second signal (11 * 100 + 2 in SiteAdapter.GetDevices), so the
            // search has to go down through SubA and Cell into the device and its group.
            var signal = root.FindSignal(1102);
            // GetObject is expected to give the object that owns the signal's device, not the
            // group or the device.
            Assert.Equal("Cell", signal.GetObject().Name);
            // 1002 is 991 + 11, the unique number SiteAdapter gives device 11.
            Assert.Equal(1002, signal.DeviceUniqueNumber);
            // LocateSignal goes from a device unique number and an address to a signal. 1003 is
            // device 12, and address 1 is its first signal, so the id is 12 * 100 + 1 = 1201.
            Assert.Equal(1201, DataSourceAdapter.Current.LocateSignal(1003, 1).Id);
            // The tree is cached: asking again neither reloads roots nor children.
            var queries = adapter.ChildQueries;
            // SiteAdapter builds a new GeoObject and counts a query on every call. Getting the
            // same instance here, with RootQueries still 1, shows that Current serves cached roots
            // instead of asking the adapter again.
            Assert.Same(root, DataSourceAdapter.Current.GetRootObjects().Single());
            // ToList forces the device enumeration to run, so any lazy loading would show up in
            // ChildQueries.
            root.GetInternalDevices().ToList();
            Assert.Equal(queries, adapter.ChildQueries);
            Assert.Equal(1, adapter.RootQueries);
        }

        [Fact]
        public void VirtualDeviceAndSetpointsComeFromTheSource()
        {
            DataSourceAdapter.Current = new SiteAdapter();
            var root = DataSourceAdapter.Current.GetRootObjects().Single();
            // Id 3 is SubB.
            var subB = root.GetById(3);
            subB.VirtualDevices.Add(10);
            // VirtualDevices holds device ids. After DropDevices, the next read of Devices is
            // expected to include a virtual copy of device 10 (which belongs to SubA), owned by
            // SubB.
            subB.DropDevices();

            var copy = subB.Devices.Single(d => d.IsVirtual);
            Assert.Equal(10, copy.Id);
            Assert.Same(subB, copy.Owner);
            // Setpoints are loaded per device on first read; a signal without any gets null.
            var group = root.GetById(2).Devices.Single().Children.Single();
            // SiteAdapter.GetSetpoints returns one setpoint for signal device.Id * 100 + 1. So
            // signal 1001 gets the value-5 setpoint and signal 1002 gets none.
            Assert.Equal(5, group.Children.First().Setpoints.Single().Value);
            Assert.Null(group.Children.Last().Setpoints);
        }

        [Fact]
        public void MessageListMergesStatesAndRaisesEvents()
        {
            var list = new MessageList();
            var states = new List<MessageState>();
            var messages = new List<Message>();
            list.StateAdded += (s, e) => states.Add(e.State);
            list.MessageOrStateAdded += (s, e) => messages.Add(e.Message);
            var t0 = new DateTime(2026, 1, 1, 10, 0, 0);

            list.Add(NewMessage(5, (1, 2, t0)));
            var stored = list.Single();
            // This second message has the same id 5 and repeats state 1 with new state 2. The list
            // is expected to merge it into the stored message, add only state 2, and raise
            // StateAdded once per new state, which is why states reads 1, 2 across both Adds.
            list.Add(NewMessage(5, (1, 2, t0), (2, 0, t0.AddMinutes(5))));
            // The Single check and the two-entry messages list show that this bare message 6 is
            // neither stored nor reported by MessageOrStateAdded.
            list.Add(new Message { Id = 6 });

            Assert.Single(list);
            Assert.Equal(new long[] { 1, 2 }, stored.States.Select(s => s.Id));
            Assert.Equal(new long[] { 1, 2 }, states.Select(s => s.Id));
            // The merged state belongs to the stored message, not to the incoming message that
            // carried it.
            Assert.Same(stored, states[1].Owner);
            Assert.Equal(new[] { stored, stored }, messages);
            // The last state went back to 0, so the message is closed at that time.
            Assert.Equal(t0.AddMinutes(5), stored.Finalized);
            // With CreationTime t0 and Finalized t0 + 5 min, the length comes to 5 minutes.
            Assert.Equal(TimeSpan.FromMinutes(5), stored.Lenght);
            Assert.Equal("Signal", new ReportMessage(states[0]).Category);
            Assert.Equal("OK", new ReportMessage(states[0]).LastStateString);
        }

        /// <summary>
        /// CreationTime is taken from the first state, so at least one state tuple is required. An
        /// empty call throws IndexOutOfRangeException. States are added through AddState in the
        /// order given.
        /// </summary>
        static Message NewMessage(long id, params (long id, int state, DateTime time)[] states)
        {
            var m = new Message { Id = id, OwnerType = MessageOwner.SIGNAL, CreationTime = states[0].time };
            foreach (var s in states)
                m.AddState(new MessageState(m) { Id = s.id, State = s.state, Time = s.time });
            return m;
        }

        [Fact]
        public void RoleManagerFiltersDevicesAndObjects()
        {
            DataSourceAdapter.Current = new SiteAdapter();
            // Clearing the static cache makes Get("operator") build a fresh, uninitialized manager
            // rather than reuse one left by another test.
            LocalRoleManager.UserManagers.Clear();
            var root = DataSourceAdapter.Current.GetRootObjects().Single();
            var devices = root.GetInternalDevices().ToList();
            var manager = LocalRoleManager.Get("operator");

            // Not initialized yet: everything is permitted.
            Assert.Equal(3, manager.FilterDevices(devices).Count());
            manager.IsInitialized = true;
            manager.Roles.Add(new LocalRole { Id = 1, Name = "op" });
            manager.DeviceIdGrants[10] = true;
            manager.DeviceIdGrants[12] = false;
            manager.ObjectGrants[3] = true;

            // Device 10 is granted and 12 is denied. Device 11, with no grant of its own, is left
            // out as well once the manager is initialized.
            Assert.Equal(new long[] { 10 }, manager.FilterDevices(devices).Select(d => d.Id));
            // root.Children are SubA and SubB, and only SubB (id 3) has an object grant.
            Assert.Equal(new[] { "SubB" }, manager.FilterObjects(root.Children).Select(o => o.Name));
            // Get is expected to hand back the same manager for the same user name.
            Assert.Same(manager, LocalRoleManager.Get("operator"));
        }
    }
}
