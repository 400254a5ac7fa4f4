/*
 * View-model for a dialog that picks a DMX fixture. It holds a title, a message, a list of company
 * nodes and the chosen fixture node, and raises ReactiveUI change notifications so bound views
 * update. It also exposes two events, a key-down event and a selection-changed event, whose
 * subscriber lists are updated without locks. Assigning SelectedFixture passes the new node to
 * selection subscribers.
 */
using Avalonia.Input;
using RALBENOR.Data.Fixtures;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Threading;

namespace RALBENOR.Dialogs
{
    public class ChooseDmxFixtureModelView : ReactiveObject
    {
        private List<Node> companies;
        private string outputMessage;
        private Node selectedFixture;
        private string title;
        /// <summary>
        /// Holds the combined invocation list behind OnKeyDown. It is null while nobody is
        /// subscribed.
        /// </summary>
        private KeyDownHandler KeyDown;
        private SelectedFixtureChangedHandler selectedFixtureChanged;

        public delegate void KeyDownHandler(Key e);
        public event KeyDownHandler OnKeyDown
        {
            add
            {
                // Lock-free subscribe: take a snapshot, build the combined delegate, and swap it
                // in only if the field still equals the snapshot. If another thread changed the
                // field in the meantime, CompareExchange returns that newer value and the loop
                // retries with it, so neither subscription is lost.
                KeyDownHandler _previous;
                KeyDownHandler _current = this.KeyDown;
                do
                {
                    _previous = _current;
                    KeyDownHandler _new = (KeyDownHandler)Delegate.Combine(_previous, value);
                    _current = Interlocked.CompareExchange(ref this.KeyDown, _new, _previous);
                } while (_current != _previous);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove. Removing a handler that was never
                // added leaves the list unchanged, and removing the last one sets the field back
                // to null.
                KeyDownHandler _previous;
                KeyDownHandler _current = this.KeyDown;
                do
                {
                    _previous = _current;
                    KeyDownHandler _new = (KeyDownHandler)Delegate.Remove(_previous, value);
                    _current = Interlocked.CompareExchange(ref this.KeyDown, _new, _previous);
                } while (_current != _previous);
            }
        }

        public delegate void SelectedFixtureChangedHandler(Node node);
        public event SelectedFixtureChangedHandler SelectedFixtureChanged
        {
            add
            {
                // Same compare-and-swap pattern as OnKeyDown, applied to the selection handlers.
                SelectedFixtureChangedHandler _previous;
                SelectedFixtureChangedHandler _current = this.selectedFixtureChanged;
                do
                {
                    _previous = _current;
                    SelectedFixtureChangedHandler _new = (SelectedFixtureChangedHandler)Delegate.Combine(_previous, value);
                    _current = Interlocked.CompareExchange(ref this.selectedFixtureChanged, _new, _previous);
                } while (_current != _previous);
            }
            remove
            {
                SelectedFixtureChangedHandler _previous;
                SelectedFixtureChangedHandler _current = this.selectedFixtureChanged;
                do
                {
                    _previous = _current;
                    SelectedFixtureChangedHandler _new = (SelectedFixtureChangedHandler)Delegate.Remove(_previous, value);
                    _current = Interlocked.CompareExchange(ref this.selectedFixtureChanged, _new, _previous);
                } while (_current != _previous);
            }
        }

        /// <summary>
        /// Constructor of the Model-View
        /// </summary>
        /// <param name="title"></param>
        /// <param name="outputMessage"></param>
        /// <param name="companies"></param>
        public ChooseDmxFixtureModelView(string title, string outputMessage, List<Node> companies)
        {
            // Assigning through the properties, not the fields, sends change notifications to
            // anything already bound.
            this.Title = title;
            this.OutputMessage = outputMessage;
            this.Companies = companies;
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title
        {
            get => title;
            set => this.RaiseAndSetIfChanged(ref title, value);
        }

        /// <summary>
        /// Gets or sets the output message.
        /// </summary>
        /// <value>
        /// The output message.
        /// </value>
        public string OutputMessage
        {
            get => outputMessage;
            set => this.RaiseAndSetIfChanged(ref outputMessage, value);
        }

        /// <summary>
        /// Gets or sets the companies.
        /// </summary>
        /// <value>
        /// The companies.
        /// </value>
        public List<Node> Companies
        {
            get => companies;
            // The list is compared by reference, so adding items to the existing list raises no
            // notification. Only assigning a different list does.
            set => this.RaiseAndSetIfChanged(ref companies, value);
        }

        /// <summary>
        /// Gets or sets the selected fixture.
        /// </summary>
        /// <value>
        /// The selected fixture.
        /// </value>
        public Node SelectedFixture
        {
            get => selectedFixture;
            set
            {
                // The field is stored before the event fires, so handlers that read
                // SelectedFixture see the new node.
                this.RaiseAndSetIfChanged(ref selectedFixture, value);
                // The field is read once here, so a handler removed concurrently cannot cause a
                // null call. This event fires on every assignment, including a repeat of the same
                // node or null, even when RaiseAndSetIfChanged raised nothing.
                this.selectedFixtureChanged?.Invoke(SelectedFixture);
            }
        }
    }
}
