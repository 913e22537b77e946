// The filter's lists of many entries (a select with an acurl address) hold only their chosen entries: a box before each
// asks that address for the entries holding the typed part (q) and adds them to the list, beside the chosen ones, to pick.
document.querySelectorAll('select[acurl]:not([acurl=""])').forEach(function (s) {
    var box = document.createElement('input');
    box.type = 'search';
    s.parentNode.insertBefore(box, s);
    box.addEventListener('input', function () {
        var url = s.getAttribute('acurl'), q = box.value;
        fetch(url + (url.indexOf('?') < 0 ? '?' : '&') + 'q=' + encodeURIComponent(q))
            .then(function (r) { return r.text(); })
            .then(function (t) {
                // An answer to a part typed before comes too late.
                if (q !== box.value) return;
                // The addresses answer JSON of their own shape ({results: [...]}, {Data: [...]}, {Result: [...]}: an entry's
                // first field is its name, its value the first field of the object it holds, else its second field), or
                // lines "name|value".
                var found = t.charAt(0) === '{'
                    ? (Object.values(JSON.parse(t)).find(Array.isArray) || []).map(function (e) {
                        var f = Object.values(e), o = f.find(function (v) { return v && typeof v === 'object'; });
                        return [f[0], o ? Object.values(o)[0] : f[1]];
                    })
                    : t.split('\n').filter(function (l) { return l.indexOf('|') > 0; }).map(function (l) {
                        return [l.slice(0, l.indexOf('|')), l.slice(l.indexOf('|') + 1).trim()];
                    });
                Array.from(s.options).forEach(function (o) { if (o.dataset.found && !o.selected) o.remove(); });
                found.forEach(function (e) {
                    var value = String(e[1]);
                    if (Array.from(s.options).some(function (x) { return x.value === value; })) return;
                    var option = new Option(e[0], value);
                    option.dataset.found = '1';
                    s.add(option);
                });
            });
    });
});
