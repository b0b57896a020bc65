/*
 * Defers pixel work by a number of frames: ScheduleExecution files each pixel and its position
 * under a target frame, and ProcessScheduledExecutions, given the world buffer, drains every frame
 * reached since its last call and marks the matching cell dirty. Rescheduling a pixel bumps its
 * schedule id, so only its newest entry takes effect.
 */
using System.Collections.Concurrent;
using Godot;

namespace MagicPixelEngine
{
    // usado para atualizar pixels que precisam de invervalos de atualização diferentes de um frame
    // ou pixels que estão inativos.
    public sealed class Scheduler
    {
        public static Scheduler Instance { get; } = new Scheduler();

        private uint _lastProcessedFrame = 0;
        private readonly ConcurrentDictionary<uint, ConcurrentBag<(MagicPixel pixel, Vector2I pos, uint scheduleId)>> _scheduledExecutions;

        private Scheduler()
        {
            _scheduledExecutions = new ConcurrentDictionary<uint, ConcurrentBag<(MagicPixel, Vector2I, uint)>>();
        }

        public void ScheduleExecution(MagicPixel pixel, int x, int y, uint delayInFrames)
        {
            // The delay is unsigned, so this only turns zero into one: at frame 10 a zero delay
            // lands on frame 11, never frame 10.
            if (delayInFrames <= 0) delayInFrames = 1;

            var execFrame = SimulationManager.Instance.Frame + delayInFrames;

            // invalida tudo que já estava scheduled pra esse pixel (mesmo se não schedulado)
            pixel.Data.ExecutionScheduleId += 1;
            pixel.Data.ScheduledFrame = execFrame;
            var scheduleId = pixel.Data.ExecutionScheduleId;

            _scheduledExecutions
                .GetOrAdd(execFrame, _ => new ConcurrentBag<(MagicPixel, Vector2I, uint)>())
                .Add((pixel, new Vector2I(x, y), (uint)scheduleId));
        }

        public void ProcessScheduledExecutions(SlidingBuffer buffer)
        {
            var currentFrame = SimulationManager.Instance.Frame;

            // Catches up on skipped frames: with the last pass at 5 and the current frame at 8,
            // buckets 6, 7 and 8 are drained.
            for (uint frame = _lastProcessedFrame + 1; frame <= currentFrame; frame++)
            {
                if (_scheduledExecutions.TryRemove(frame, out var executions))
                {
                    foreach (var (pixel, pos, scheduleId) in executions)
                    {
                        // Entries left from an earlier schedule, or whose pixel has left this
                        // cell, are dropped silently.
                        if (pixel.Data.ScheduledFrame == frame
                            && pixel.Data.ExecutionScheduleId == scheduleId
                            && SimulationManager.InBounds(pos.X, pos.Y))
                        {
                            // valida a célula real do mundo, não currentCell
                            ref var cell = ref buffer.At(pos.X, pos.Y);

                            if (cell.ContainsPixel(pixel))
                            {
                                cell.Dirty = true;
                            }
                        }
                    }
                }
            }

            _lastProcessedFrame = currentFrame;
        }
    }
}
