/*
 * Exercises the task framework's KSTask through two test subclasses. Job is an executable task
 * that blocks on its gate, so a test decides when it ends or fails; Recorder serves both as a
 * container of subtasks and as a listener that queues every TaskEvent it receives. The tests check
 * the rules for subtask hierarchies, a limit of five executable tasks running at once, the order
 * and input a container gives its subtasks, and the events a listener gets. Every test opens the
 * gates of the jobs it started and waits for them to finish, so no job stays blocked afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;
using Xunit;

namespace Tests
{
    public class TaskFrameworkTests
    {
        /// <summary>An executable task that waits for its gate, echoes its input and ends, or fails.</summary>
        class Job : KSTask
        {
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();
            public bool Fail;
            public Job(string name) : base(name) { }
            public override void Execute()
            {
                // Blocks the thread that runs Execute until the test sets Gate.
                Gate.Wait();
                // A throw from Execute is expected to put the task in Errored, with the exception
                // in its error context.
                if (Fail) throw new InvalidOperationException("failed");
                outputContext["echo"] = InputContext.TryGetValue("k", out var v) ? v : null;
                // Raised after the output is written; the listener test expects it as a
                // Started-to-Started event that carries the output.
                TaskContextUpdated();
                // The job ends itself by setting State; the tests wait on this state.
                State = TaskState.Ended;
            }
        }

        /// <summary>A container and listener that records the events it receives.</summary>
        class Recorder : KSTask
        {
            /// <summary>
            /// A concurrent queue, because events come from the threads that run the jobs while the
            /// test thread reads them.
            /// </summary>
            public readonly ConcurrentQueue<TaskEvent> Events = new ConcurrentQueue<TaskEvent>();
            public Recorder(string name) : base(name) { }
            public override void TaskEventReceived(TaskEvent taskEvent) => Events.Enqueue(taskEvent);
        }

        [Fact]
        public void AddSubTaskRejectsInvalidHierarchies()
        {
            var parent = new Recorder("parent");
            var child = new Recorder("child");
            parent.AddSubTask(child);
            // Null is rejected as a subtask.
            Assert.Throws<InvalidSubtaskException>(() => parent.AddSubTask(null));
            // A task that already has a parent can't be added under another one.
            Assert.Throws<InvalidSubtaskException>(() => new Recorder("other").AddSubTask(child));
            // A task can't be its own subtask, and a parent can't be added under its own child.
            Assert.Throws<CyclicParentChildHierarchyException>(() => child.AddSubTask(child));
            Assert.Throws<CyclicParentChildHierarchyException>(() => child.AddSubTask(parent));
            // The loop starts at 1 because child already fills one slot, so parent ends with
            // exactly MaxNumberOfSubtasks subtasks and the next add is one too many.
            for (int i = 1; i < TaskConstants.MaxNumberOfSubtasks; i++) parent.AddSubTask(new Recorder("c" + i));
            Assert.Throws<TooManySubTasksException>(() => parent.AddSubTask(new Recorder("one too many")));

            var running = new Job("running");
            running.Start();
            // Subtasks can't be added once a task has started.
            Assert.Throws<TaskAlreadyStartedException>(() => running.AddSubTask(new Recorder("late")));
            running.Gate.Set();
            Wait.Until(() => running.State == TaskState.Ended);
        }

        [Fact]
        public void AtMostFiveExecutableTasksRunAndAFailureFreesItsSlot()
        {
            var jobs = Enumerable.Range(0, 6).Select(i => new Job("job" + i)).ToList();
            jobs.ForEach(job => job.Start());
            // All six jobs are started and blocked on their gates: five run and the sixth stays
            // not started.
            Assert.Equal(5, jobs.Count(job => job.State == TaskState.Started));
            Assert.Equal(TaskState.NotStarted, jobs[5].State);

            // Failing job 0 frees its slot, so job 5 then starts.
            jobs[0].Fail = true;
            jobs[0].Gate.Set();
            Wait.Until(() => jobs[5].State == TaskState.Started);
            Assert.Equal(TaskState.Errored, jobs[0].State);
            // The error context holds a List<Exception> under TaskConstants.ErrorContext, with the
            // one exception that was thrown.
            var errors = (List<Exception>)jobs[0].ErrorContext[TaskConstants.ErrorContext];
            Assert.IsType<InvalidOperationException>(Assert.Single(errors));

            jobs.ForEach(job => job.Gate.Set());
            // Skip(1) because job 0 finished as Errored, not Ended.
            Wait.Until(() => jobs.Skip(1).All(job => job.State == TaskState.Ended));
        }

        [Fact]
        public void ContainerStartsSubtasksInOrderWithItsInputAndHearsTheirEvents()
        {
            var parent = new Recorder("parent");
            var first = new Job("first");
            var second = new Job("second");
            parent.AddSubTask(first);
            parent.AddSubTask(second);
            // The value is set after the subtasks are added but before Start.
            parent.InputContext["k"] = "v";

            parent.Start();
            // The container reports Started while its subtasks are still blocked.
            Assert.Equal(TaskState.Started, parent.State);
            first.Gate.Set();
            second.Gate.Set();
            Wait.Until(() => first.State == TaskState.Ended && second.State == TaskState.Ended);

            Assert.Equal("v", first.OutputContext["echo"]);
            // The child gets its own input context holding the parent's entries, not the parent's
            // dictionary.
            Assert.NotSame(parent.InputContext, first.InputContext);
            var started = parent.Events.Where(e => e.CurrentTaskState == TaskState.Started && e.PreviousTaskState == TaskState.NotStarted);
            // The NotStarted-to-Started events are queued with first ahead of second.
            Assert.Equal(new[] { first, second }, started.Select(e => e.EventSourceTask));
            var ended = parent.Events.Single(e => e.EventSourceTask == first && e.CurrentTaskState == TaskState.Ended);
            Assert.Equal(TaskState.Started, ended.PreviousTaskState);
            Assert.Equal("v", ended.OutputContext["echo"]);
        }

        [Fact]
        public void ListenerIsHeldOnceAndAContextUpdateArrivesAsStartedToStarted()
        {
            var job = new Job("job");
            var listener = new Recorder("listener");
            job.SubscribeForTaskUpdates(listener);
            // The second subscription of the same listener must not register it again; with two
            // registrations, the event count below would be higher.
            job.SubscribeForTaskUpdates(listener);
            job.InputContext["k"] = 7;

            job.Start();
            job.Gate.Set();
            Wait.Until(() => job.State == TaskState.Ended);

            var update = Assert.Single(listener.Events, e => e.PreviousTaskState == TaskState.Started && e.CurrentTaskState == TaskState.Started);
            Assert.Equal(7, update.OutputContext["echo"]);
            // Three events in all, of which exactly one is the Started-to-Started update.
            Assert.Equal(3, listener.Events.Count);
        }
    }
}
