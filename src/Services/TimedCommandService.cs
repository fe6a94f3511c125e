/*
 * Sends configured commands to a ServerProcessService on schedules. Each enabled task gets a
 * one-shot System.Timers.Timer whose delay comes from its schedule type. When the timer fires, the
 * command is sent or the restart callback runs, and the handler schedules the task's next run.
 * _tasks and _timers are shared by callers and timer threads under _lockObject. Monitor locks are
 * reentrant, so the nested LoadTasks, Reload, StopAll and ScheduleTask calls on one thread do not
 * deadlock; nothing runs until LoadTasks or UpdateTasks is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinecraftServerManager.Models;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// 定时指令服务 - 根据配置定时发送命令到游戏服务器
    /// </summary>
    public class TimedCommandService : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        private readonly ServerProcessService _serverService;
        /// <summary>
        /// Null until the first load. It holds the caller's config objects, whose NextExecutionTime
        /// and ExecutedCount the timers update.
        /// </summary>
        private List<TimedCommandConfig> _tasks;
        /// <summary>
        /// Holds pending timers only: a firing timer removes itself before rescheduling.
        /// </summary>
        private readonly List<System.Timers.Timer> _timers = new List<System.Timers.Timer>();
        private readonly object _lockObject = new object();
        private readonly Action? _onTaskUpdated; // 任务状态更新回调，用于刷新UI
        private readonly Action? _restartCallback; // 定时重启回调

        public TimedCommandService(ServerProcessService serverService, Action? onTaskUpdated = null, Action? restartCallback = null)
        {
            _serverService = serverService ?? throw new ArgumentNullException(nameof(serverService));
            _onTaskUpdated = onTaskUpdated;
            _restartCallback = restartCallback;
        }

        /// <summary>
        /// 获取当前所有任务
        /// </summary>
        public List<TimedCommandConfig> GetTasks()
        {
            lock (_lockObject)
            {
                // A new list of the same objects, so it can be iterated outside the lock while
                // their counters still change.
                return _tasks?.ToList() ?? new List<TimedCommandConfig>();
            }
        }

        /// <summary>
        /// 加载任务列表
        /// </summary>
        public void LoadTasks(List<TimedCommandConfig> tasks)
        {
            lock (_lockObject)
            {
                // Copying fixes the membership against later changes to the caller's list. Calling
                // StopAll before scheduling leaves no task with two timers.
                _tasks = tasks?.ToList() ?? new List<TimedCommandConfig>();
                
                // 重置定时器
                StopAll();
                
                // 启动有效的任务; a disabled one only gets its next run time cleared.
                foreach (var task in _tasks)
                {
                    ScheduleTask(task);
                }
            }
        }

        /// <summary>
        /// 重新加载所有任务
        /// </summary>
        public void Reload()
        {
            lock (_lockObject)
            {
                if (_tasks != null)
                {
                    // The same objects are rescheduled, so ExecutedCount carries over.
                    LoadTasks(_tasks);
                }
            }
        }

        /// <summary>
        /// 根据调度配置为任务创建自动执行定时器
        /// </summary>
        private void ScheduleTask(TimedCommandConfig task)
        {
            // Every early return clears NextExecutionTime and notifies. A MaxExecutions of 0 or
            // less means no limit; with MaxExecutions 3 and ExecutedCount 3, no timer is made.
            if (!task.Enabled)
            {
                task.NextExecutionTime = null;
                _onTaskUpdated?.Invoke();
                return;
            }

            // 检查是否还有剩余执行次数
            if (task.MaxExecutions > 0 && task.ExecutedCount >= task.MaxExecutions)
            {
                task.NextExecutionTime = null;
                _onTaskUpdated?.Invoke();
                return;
            }

            var intervalMs = GetNextIntervalMs(task);
            if (intervalMs <= 0)
            {
                task.NextExecutionTime = null;
                _onTaskUpdated?.Invoke();
                return;
            }

            // 设置下次执行时间
            task.NextExecutionTime = DateTime.Now.AddMilliseconds(intervalMs);
            // Runs under the lock, and on a thread-pool thread when a timer reschedules, so a UI
            // callback is called off the UI thread in that case.
            _onTaskUpdated?.Invoke();

            // One-shot timer; the handler schedules the next run itself, so each run recomputes
            // the delay from the clock instead of keeping a fixed period. A timer waits at most
            // int.MaxValue ms (about 24.8 days); a later run is reached in steps, and a wake
            // before it only schedules the rest.
            var early = intervalMs > int.MaxValue;
            // Example: 30 days is 2,592,000,000 ms, above int.MaxValue (2,147,483,647). The timer
            // waits the maximum, and the next schedule covers about the remaining 444,516,353 ms.
            var timer = new System.Timers.Timer(Math.Min(intervalMs, int.MaxValue)) { AutoReset = false };

            timer.Elapsed += (s, e) =>
            {
                try
                {
                    if (early) return;
                    // Compared trimmed and lower-cased, so " /Restart" reaches the restart
                    // callback, which runs and counts even with the server stopped. Other commands
                    // are sent as written and count only while the server is running.
                    var command = task.Command.Trim().ToLower();
                    if (command == "restart" || command == "/restart")
                    {
                        Logger.Info($"定时重启命令触发 (任务ID: {task.Id})，正在重启服务器...");
                        _restartCallback?.Invoke();
                        
                        // 增加执行次数
                        task.ExecutedCount++;
                    }
                    else if (_serverService.IsRunning)
                    {
                        _serverService.SendCommand(task.Command);
                        Logger.Info($"定时命令已执行: {task.Command} (任务ID: {task.Id})");
                        
                        // 增加执行次数
                        task.ExecutedCount++;
                    }
                    else
                    {
                        Logger.Warn($"定时任务 {task.Command} (任务ID: {task.Id}) 跳过，服务器未运行");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"执行定时命令失败: {task.Command} (任务ID: {task.Id})");
                }
                finally
                {
                    // Runs even after a failure or a skipped run, so the task keeps its schedule.
                    // A "once" task whose time has passed gets a delay of 0 and stops here. Only
                    // a timer still listed reschedules, under the lock: one that StopAll took out
                    // (UpdateTasks, Reload, Dispose) has been replaced or stopped for good.
                    lock (_lockObject)
                    {
                        if (_timers.Remove(timer))
                            ScheduleTask(task);
                    }
                    timer.Dispose();
                }
            };

            timer.Start();

            lock (_lockObject)
            {
                _timers.Add(timer);
            }
        }

        /// <summary>
        /// 使用定时器方式计算任务下次执行的毫秒数（从现在起）
        /// </summary>
        private double GetNextIntervalMs(TimedCommandConfig task)
        {
            var now = DateTime.Now;

            // ScheduleType matches ignoring case. A null or unknown type falls to default, and a
            // result of 0 means no timer.
            switch (task.ScheduleType?.ToLower())
            {
                case "interval":
                    return CalculateIntervalDelay(task.IntervalMinutes, now);

                case "daily":
                    return CalculateDailyDelay(task.DailyTime, now);

                case "weekly":
                    return CalculateWeeklyDelay(task.WeeklyDay, task.WeeklyTime, now);

                case "once":
                    return CalculateOnceDelay(task.DailyTime, now);

                default:
                    Logger.Warn($"未知的调度类型: {task.ScheduleType}，任务将不会执行 (任务ID: {task.Id})");
                    return 0;
            }
        }

        /// <summary>
        /// 计算按间隔执行任务的延迟
        /// </summary>
        private double CalculateIntervalDelay(int intervalMinutes, DateTime now)
        {
            // 间隔无效时默认为60分钟
            if (intervalMinutes <= 0) intervalMinutes = 60;

            // Slots are multiples of the interval counted from today's midnight, not from the last
            // run. With 45 minutes at 10:20, 620 / 45 = 13.8 rounds up to 14, so the slot is 630
            // minutes, 10:30, which is 10 minutes away. At exactly 10:30 the slot equals now and
            // moves on to 11:15.
            var today = now.Date;
            
            // 计算从今天开始累积的分钟
            var minutesFromToday = (now - today).TotalMinutes;
            var minPeriod = Math.Ceiling(minutesFromToday / intervalMinutes) * intervalMinutes;
            
            var nextExec = today.AddMinutes(minPeriod);
            
            // 如果当前时间已经在执行时间后，则顺延一个间隔
            if (nextExec <= now)
            {
                nextExec = nextExec.AddMinutes(intervalMinutes);
            }
            
            var delay = (nextExec - now).TotalMilliseconds;
            return Math.Max(delay, 0);
        }

        /// <summary>
        /// 计算每日定时任务的延迟毫秒数
        /// </summary>
        private double CalculateDailyDelay(string dailyTime, DateTime now)
        {
            // Text such as "03:00" read at 10:00 has already passed, so the run is tomorrow at
            // 03:00, 17 hours away. A time equal to now also moves to tomorrow.
            if (!TimeSpan.TryParse(dailyTime, out var time))
            {
                Logger.Warn($"无法解析每日时间: {dailyTime}，使用默认时间 8:00");
                time = new TimeSpan(8, 0, 0);
            }

            var todayExecTime = now.Date.Add(time);
            
            if (todayExecTime <= now)
            {
                // 如不能执行今天的任务，执行明天
                todayExecTime = todayExecTime.AddDays(1);
            }

            return (todayExecTime - now).TotalMilliseconds;
        }

        /// <summary>
        /// 计算按周定时任务的延迟
        /// </summary>
        private double CalculateWeeklyDelay(string weeklyDay, string weeklyTime, DateTime now)
        {
            if (!TimeSpan.TryParse(weeklyTime, out var time))
            {
                Logger.Warn($"无法解析每周时间: {weeklyTime}，使用默认时间 8:00");
                time = new TimeSpan(8, 0, 0);
            }

            // Names match ignoring case, and numeric text also parses, so "3" means Wednesday.
            if (!Enum.TryParse<DayOfWeek>(weeklyDay, true, out var targetDay))
            {
                Logger.Warn($"无法解析星期: {weeklyDay}，使用默认 Monday");
                targetDay = DayOfWeek.Monday;
            }

            var targetDateTime = now.Date.Add(time);
            // Adding 7 keeps the difference in the range 0 to 6: Monday (1) seen from Friday (5)
            // gives (1 - 5 + 7) % 7 = 3 days.
            int daysUntilTarget = ((int)targetDay - (int)now.DayOfWeek + 7) % 7;

            if (daysUntilTarget == 0 && targetDateTime <= now)
            {
                // 如果今天是目标日但时间已过，下周
                daysUntilTarget = 7;
            }

            targetDateTime = targetDateTime.AddDays(daysUntilTarget);
            return (targetDateTime - now).TotalMilliseconds;
        }

        /// <summary>
        /// 计算一次性任务的延迟
        /// </summary>
        private double CalculateOnceDelay(string dailyTime, DateTime now)
        {
            // Text that DateTime.TryParse accepts under the current culture is used as that exact
            // moment, and a past moment gives 0, so no timer. Only text it rejects but TimeSpan
            // accepts is read as a time of day, moved to tomorrow once passed.
            if (!DateTime.TryParse(dailyTime, out var targetTime))
            {
                // 尝试解析为时间
                if (TimeSpan.TryParse(dailyTime, out var time))
                {
                    targetTime = now.Date.Add(time);
                    if (targetTime <= now)
                    {
                        targetTime = targetTime.AddDays(1);
                    }
                }
                else
                {
                    Logger.Warn($"无法解析一次性时间: {dailyTime}");
                    return 0;
                }
            }
            
            var delayMs = (targetTime - now).TotalMilliseconds;
            return delayMs > 0 ? delayMs : 0;
        }

        /// <summary>
        /// 停止所有定时器
        /// </summary>
        public void StopAll()
        {
            lock (_lockObject)
            {
                // Iterates a copy and clears the list afterwards. A timer that fails to stop is
                // logged, and the rest are still stopped.
                foreach (var timer in _timers.ToList())
                {
                    try
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "停止定时器时发生错误");
                    }
                }
                _timers.Clear();
            }
        }
        /// <summary>
        /// 更新任务列表
        /// </summary>
        public void UpdateTasks(List<TimedCommandConfig> tasks)
        {
            lock (_lockObject)
            {
                // 如果当前没有任务，直接加载
                if (_tasks == null)
                {
                    LoadTasks(tasks);
                    return;
                }

                // 将新任务合并到现有任务
                foreach (var newTask in tasks)
                {
                    // Matched by Id. An existing task keeps its object and its ExecutedCount, so
                    // raising MaxExecutions above the count lets a used-up task run again. A new
                    // task is added as the same object the caller passed.
                    var existingTask = _tasks.FirstOrDefault(t => t.Id == newTask.Id);
                    
                    if (existingTask != null)
                    {
                        // 更新已有任务字段
                        existingTask.Command = newTask.Command;
                        existingTask.ScheduleType = newTask.ScheduleType;
                        existingTask.IntervalMinutes = newTask.IntervalMinutes;
                        existingTask.DailyTime = newTask.DailyTime;
                        existingTask.WeeklyDay = newTask.WeeklyDay;
                        existingTask.WeeklyTime = newTask.WeeklyTime;
                        existingTask.MaxExecutions = newTask.MaxExecutions;
                        existingTask.Enabled = newTask.Enabled;
                    }
                    else
                    {
                        // 添加新任务
                        _tasks.Add(newTask);
                    }
                }

                // 移除不在新列表中的任务
                var taskIds = tasks.Select(t => t.Id).ToList();
                // Tasks whose Id is missing from the new list are dropped. Reload then rebuilds
                // every timer, so all pending delays are recomputed from now, not only the changed
                // task's.
                _tasks.RemoveAll(t => !taskIds.Contains(t.Id));

                // 重新设置定时器
                Reload();
            }
        }

        /// <summary>
        /// 获取每个任务的执行状态
        /// </summary>
        public Dictionary<string, bool> GetTaskExecutionStatus()
        {
            lock (_lockObject)
            {
                if (_tasks == null)
                    return new Dictionary<string, bool>();

                // True when the task is enabled and runs remain, meaning MaxExecutions is 0 or
                // less or ExecutedCount is below it. ToDictionary throws on a repeated Id.
                return _tasks.ToDictionary(
                    t => t.Id,
                    t => t.Enabled && (t.MaxExecutions <= 0 || t.ExecutedCount < t.MaxExecutions)
                );
            }
        }
        public void Dispose()
        {
            // Stops timers only; the task list stays, so a later Reload schedules the tasks again.
            StopAll();
        }
    }
}
