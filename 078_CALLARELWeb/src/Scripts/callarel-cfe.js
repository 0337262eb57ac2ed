// Configuration editor (CFE) pages: lists filled from the ConfigModel lookup actions, the tree, the
// editor panel. cfeFillSelects(root): every select[data-source] gets the lookup's items
// ({ID, Text|Name, Help}) and keeps its data-value selected (until then it holds that value only).
(function ($) {
    window.cfeFillSelects = function (root) {
        $(root).find("select[data-source]").each(function () {
            var sel = $(this), value = sel.attr("data-value");
            if (!sel.attr("data-source")) return;
            $.getJSON(sel.attr("data-source")).done(function (items) {
                sel.empty().append("<option value=''></option>");
                $.each(items.Data || items, function (i, it) {
                    var id = it.ID !== undefined ? it.ID : it.Id;
                    $("<option>").val(id).text(it.Text || it.Name || it.DisplayName || id).attr("title", it.Help || "").appendTo(sel);
                });
                sel.val(sel.prop("multiple") ? (value || "").split(",") : value);
                sel.trigger("filled");
            });
        });
    };

    // Shows a Json answer's error (the actions answer {error|errorMessage, Success|success}).
    window.cfeResult = function (r) {
        var err = r && (r.error || r.errorMessage);
        if (err) alert(err);
        return !err;
    };
})(jQuery);
