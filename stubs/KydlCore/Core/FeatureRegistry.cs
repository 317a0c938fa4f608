// Replacement for KydlCore's Core feature host: IFeature, Response, ResponseStatus and
// FeatureRegistry. Refresh brings each feature to the state its IsEnabled asks for (Start or
// Stop); a Start that returns false is retried on the next Refresh (ReadyLater).
using System;
using System.Collections.Generic;

namespace KydlCore.Core
{
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    public enum ResponseStatus
    {
        Ok,
        ReadyLater,
        Failed
    }

    public class Response
    {
        public bool IsSuccess;
        public ResponseStatus Status;
        public string Reason;

        public static Response Ok(string reason = "") => new Response { IsSuccess = true, Status = ResponseStatus.Ok, Reason = reason };
        public static Response Later(string reason) => new Response { IsSuccess = false, Status = ResponseStatus.ReadyLater, Reason = reason };
        public static Response Fail(string reason) => new Response { IsSuccess = false, Status = ResponseStatus.Failed, Reason = reason };

        public override string ToString() => Status + (string.IsNullOrEmpty(Reason) ? "" : ": " + Reason);
    }

    public class FeatureRegistry
    {
        private readonly Action<string> _log;
        private readonly List<IFeature> _features = new List<IFeature>();
        private readonly HashSet<IFeature> _running = new HashSet<IFeature>();

        public FeatureRegistry(Action<string> log)
        {
            _log = log ?? (_ => { });
        }

        public Response Add(IFeature f)
        {
            if (f == null) return Fail("a null feature cannot be added");
            if (string.IsNullOrEmpty(f.Id)) return Fail("feature " + f.GetType().Name + " has no id");
            foreach (var other in _features)
                if (other.Id == f.Id) return Fail("a feature with id '" + f.Id + "' is already registered");
            _features.Add(f);
            _log("FeatureRegistry: added '" + f.Id + "'");
            return Response.Ok("added '" + f.Id + "'");
        }

        public Response Refresh()
        {
            var started = new List<string>();
            var stopped = new List<string>();
            var later = new List<string>();
            var failed = new List<string>();
            foreach (var f in _features.ToArray())
            {
                try
                {
                    bool want = f.IsEnabled();
                    bool running = _running.Contains(f);
                    if (want && !running)
                    {
                        if (f.Start()) { _running.Add(f); started.Add(f.Id); }
                        else later.Add(f.Id);
                    }
                    else if (!want && running)
                    {
                        if (f.Stop()) { _running.Remove(f); stopped.Add(f.Id); }
                        else failed.Add(f.Id + " (did not stop)");
                    }
                }
                catch (Exception e)
                {
                    failed.Add(f.Id + " (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            string summary = "started [" + string.Join(", ", started) + "], stopped [" + string.Join(", ", stopped) + "], running "
                + _running.Count + " of " + _features.Count;
            _log("FeatureRegistry: refresh - " + summary);
            if (failed.Count > 0) return Fail("failed: " + string.Join(", ", failed) + "; " + summary);
            if (later.Count > 0) return Response.Later("not ready yet, will retry on the next refresh: " + string.Join(", ", later) + "; " + summary);
            return Response.Ok(summary);
        }

        public Response StopAll()
        {
            var failed = new List<string>();
            foreach (var f in _features.ToArray())
            {
                if (!_running.Contains(f)) continue;
                try
                {
                    if (f.Stop()) _running.Remove(f);
                    else failed.Add(f.Id);
                }
                catch (Exception e)
                {
                    failed.Add(f.Id + " (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            _log("FeatureRegistry: stop all - " + (failed.Count == 0 ? "all stopped" : "failed: " + string.Join(", ", failed)));
            return failed.Count == 0 ? Response.Ok("all stopped") : Fail("did not stop: " + string.Join(", ", failed));
        }

        private Response Fail(string reason)
        {
            _log("FeatureRegistry: " + reason);
            return Response.Fail(reason);
        }
    }
}
