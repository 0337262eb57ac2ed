// Live pages over the app's SignalR hubs (jQuery SignalR client, no generated proxies).
// callarelHub(name) gives one proxy per hub, each on its own connection; handlers go on with
// proxy.on(...) before callarelHubStart(name) starts it (the promise resolves once connected).
// callarelLive(element, model) shows the live values of every data source (ItemId/FieldId) a
// template view model names, from DataHub's OnObservationMade, in the elements marked
// data-field="<id>" (a <meter> takes the number as its value, an element with data-decimals the number
// with that many decimals), in a table (in its .liveValues) for the rest.
(function ($) {
    var proxies = {}, started = {}, live = [];

    window.callarelHub = function (name) {
        return proxies[name] || (proxies[name] = $.hubConnection().createHubProxy(name));
    };
    window.callarelHubStart = function (name) {
        return started[name] || (started[name] = callarelHub(name).connection.start());
    };

    // Data source ids named in a view model (any depth).
    window.callarelSources = function (model, out) {
        out = out || {};
        $.each(model || {}, function (k, v) {
            if ((k === "ItemId" || k === "FieldId") && v && v !== "00000000-0000-0000-0000-000000000000")
                out[v] = out[v] || (model.ItemDisplayName || model.DisplayText || v);
            else if (v !== null && typeof v === "object") callarelSources(v, out);
        });
        return out;
    };

    // A runner reloads itself when the template it shows is saved (TemplateHub's group per template).
    var watched = {};
    window.callarelWatchTemplate = function (id, reload) {
        var hub = callarelHub("TemplateHub");
        (watched[id] = watched[id] || []).push(reload);
        if (!hub._callarel) {
            hub._callarel = true;
            hub.on("OnTemplateUpdated", function (tid) { $.each(watched[tid] || [], function (i, f) { f(); }); });
        }
        return callarelHubStart("TemplateHub").then(function () { return hub.invoke("OpenTemplate", id); });
    };

    window.callarelLive = function (element, model) {
        var el = $(element), sources = callarelSources(model), target = el.find(".liveValues");
        var table = $("<table border='1'><tr><th>Source</th><th>Value</th><th>Time (UTC)</th></tr></table>").appendTo(target.length ? target : el);
        $.each(sources, function (id, name) {
            if (!el.find("[data-field='" + id + "']").length)
                $("<tr>").append($("<td>").text(name), $("<td data-field='" + id + "'>"), $("<td data-time='" + id + "'>")).appendTo(table);
        });
        live.push(el);
        var data = callarelHub("DataHub");
        if (!data._callarel) {
            data._callarel = true;
            data.on("OnObservationMade", function (obs) {
                var id = obs && obs.Source && obs.Source.Id;
                if (!id) return;
                // A coordinate's Value is an object whose Value is the signed degrees.
                var number = parseFloat(obs.Value !== null && typeof obs.Value === "object" ? obs.Value.Value : obs.Value);
                $.each(live, function (i, e) {
                    e.find("[data-field='" + id + "']").each(function () {
                        if (this.tagName === "METER") this.value = number;
                        else if (this.hasAttribute("data-decimals")) $(this).text(number.toFixed(this.getAttribute("data-decimals")));
                        else $(this).text(obs.AsValueString !== undefined ? obs.AsValueString : obs.Value);
                    });
                    e.find("[data-time='" + id + "']").text(callarelValue(obs.Timestamp));
                });
            });
        }
        return callarelHubStart("DataHub").then(function () { return data.invoke("RegisterForAllUpdates"); });
    };
})(jQuery);
