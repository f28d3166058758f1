/*
 * Temporarily overrides boolean flags on objects and undoes them per camera. Begin pushes a frame
 * that records each object's prior value, then writes the new one through the supplied delegates.
 * End restores only when its camera owns the top frame, so calls must nest last-in first-out.
 * Clear unwinds all frames from the top.
 */
using System;
using System.Collections.Generic;

namespace DordeTix
{
    /// <summary>Apila cada inspección y permite restaurar los estados pendientes.</summary>
    internal sealed class CameraVisibility<T> where T : class
    {
        private readonly Stack<Frame> frames = new Stack<Frame>();
        private readonly Func<T, bool> read;
        private readonly Action<T, bool> write;

        public int Depth { get { return frames.Count; } }

        public CameraVisibility(Func<T, bool> read, Action<T, bool> write)
        {
            this.read = read;
            this.write = write;
        }

        public void Begin(object camera, IEnumerable<KeyValuePair<T, bool>> values)
        {
            Frame frame = new Frame { Camera = camera };
            frames.Push(frame);
            foreach (KeyValuePair<T, bool> item in values)
            {
                // A repeated key keeps its first, pre-Begin value, so restoring never returns an
                // intermediate write.
                if (!frame.Values.ContainsKey(item.Key))
                    frame.Values.Add(item.Key, read(item.Key));
                write(item.Key, item.Value);
            }
        }

        public void End(object camera)
        {
            // Camera is compared by reference, so a mismatched End is ignored and its frame waits
            // for Clear.
            if (frames.Count == 0 || frames.Peek().Camera != camera)
                return;
            Restore(frames.Pop());
        }

        private void Restore(Frame frame)
        {
            foreach (KeyValuePair<T, bool> item in frame.Values)
                write(item.Key, item.Value);
        }

        public void Clear()
        {
            while (frames.Count > 0)
                Restore(frames.Pop());
        }

        private sealed class Frame
        {
            public object Camera;
            public readonly Dictionary<T, bool> Values = new Dictionary<T, bool>();
        }
    }
}
