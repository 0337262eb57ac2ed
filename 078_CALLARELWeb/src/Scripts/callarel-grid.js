// The pages' grids: reads a *_Read action in the Kendo grid's wire format (POST page, pageSize,
// sort=Field-asc, filter=Field~contains~'text'; answer {Data, Total, Errors}) and renders a table
// with sortable headers, a filter box per text column and a pager. POSTs carry the page's
// anti-forgery token. callarelGrid(element, {read, data(), columns: [{field, title, filter,
// template(row)}], pageSize, destroy, destroyData(row)}) returns {reload(), rows}.
(function ($) {
    $.ajaxPrefilter(function (options) {
        var token = $("input[name=__RequestVerificationToken]").first().val();
        if (token && options.type && options.type.toUpperCase() === "POST" && typeof options.data === "string"
            && options.data.indexOf("__RequestVerificationToken=") < 0) {
            options.data += (options.data ? "&" : "") + "__RequestVerificationToken=" + encodeURIComponent(token);
        }
    });

    // MVC's JSON dates (\/Date(ms)\/) as ISO text; everything else as it is.
    window.callarelValue = function (v) {
        var m = typeof v === "string" && /^\/Date\((-?\d+)\)\/$/.exec(v);
        return m ? new Date(parseInt(m[1], 10)).toISOString().replace("T", " ").replace(".000Z", "Z") : (v === null || v === undefined ? "" : v);
    };

    // A row as form fields the MVC binder reads: nested objects as Parent.Child, lists as Name[i].
    window.callarelForm = function (obj, prefix, out) {
        out = out || {};
        $.each(obj, function (k, v) {
            var name = prefix ? prefix + (/^\d+$/.test(k) ? "[" + k + "]" : "." + k) : k;
            if (v !== null && typeof v === "object") callarelForm(v, name, out); else out[name] = callarelValue(v);
        });
        return out;
    };

    window.callarelGrid = function (element, o) {
        var el = $(element), page = 1, sort = "", filters = {}, grid = { rows: [] };
        var table = $("<table border='1'><thead><tr></tr><tr class='filters'></tr></thead><tbody></tbody></table>").appendTo(el);
        var pager = $("<div class='pager'></div>").appendTo(el);
        $.each(o.columns, function (i, c) {
            $("<th>").text(c.title || c.field || "").css("cursor", c.field ? "pointer" : "").appendTo(table.find("tr:first")).click(function () {
                if (!c.field) return;
                sort = sort === c.field + "-asc" ? c.field + "-desc" : c.field + "-asc";
                grid.reload();
            });
            var cell = $("<th>").appendTo(table.find("tr.filters"));
            if (c.filter) $("<input size='8'>").attr("placeholder", "filter").appendTo(cell).change(function () {
                filters[c.field] = this.value;
                page = 1;
                grid.reload();
            });
        });
        if (o.destroy) { table.find("tr:first").append("<th></th>"); table.find("tr.filters").append("<th></th>"); }
        if (!$.grep(o.columns, function (c) { return c.filter; }).length) table.find("tr.filters").hide();

        grid.reload = function () {
            var filter = $.map(filters, function (v, f) { return v ? f + "~contains~'" + v.replace(/'/g, "''") + "'" : null; }).join("~and~");
            var params = $.extend({ page: page, pageSize: o.pageSize || 0, sort: sort, filter: filter }, o.data ? o.data() : {});
            return $.post(o.read, $.param(params, true)).done(function (result) {
                var body = table.find("tbody").empty();
                grid.rows = result.Data || [];
                $.each(grid.rows, function (i, row) {
                    var tr = $("<tr>").appendTo(body);
                    $.each(o.columns, function (j, c) {
                        var td = $("<td>").appendTo(tr);
                        if (c.template) td.append(c.template(row, i)); else td.text(callarelValue(row[c.field]));
                    });
                    if (o.destroy) $("<button type='button'>Delete</button>").appendTo($("<td>").appendTo(tr)).click(function () {
                        if (!confirm("Delete?")) return;
                        $.post(o.destroy, $.param(o.destroyData ? o.destroyData(row) : callarelForm(row))).done(grid.reload);
                    });
                });
                var total = result.Total === undefined ? grid.rows.length : result.Total;   // tree results have no total
                var pages = o.pageSize ? Math.max(1, Math.ceil(total / o.pageSize)) : 1;
                pager.empty().append(document.createTextNode(total + " item(s)  "));
                if (pages > 1) {
                    $("<button type='button'>&lt;</button>").prop("disabled", page <= 1).click(function () { page--; grid.reload(); }).appendTo(pager);
                    pager.append(" page " + page + " of " + pages + " ");
                    $("<button type='button'>&gt;</button>").prop("disabled", page >= pages).click(function () { page++; grid.reload(); }).appendTo(pager);
                }
            }).fail(function (x) { pager.text("Could not read the list: " + x.status + " " + x.statusText); });
        };
        grid.reload();
        return grid;
    };
})(jQuery);
