// A Zabbix profile's software list (views/assetzabbixprofile/_software.haml): ZabbixSoftwareHelper's rows carry no fields.
// A row's mark (its link) or its name (a click asks the new one) fills the form zsRow, which is posted in the background
// (UseInSync answers JSON), and the list is shown again; the group forms get the ticked rows' Zabbix names as sids.
var zsRow = document.getElementById('zsRow');
function zsPost(span, action, name) {
    zsRow.elements['dbid'].value = span.getAttribute('dbid');
    zsRow.elements['action'].value = action;
    zsRow.elements['name'].value = name;
    fetch(zsRow.getAttribute('action'), { method: 'POST', body: new URLSearchParams(new FormData(zsRow)) }).then(function () {
        location.replace(zsRow.getAttribute('data-page'));
    });
    return false;
}
document.querySelectorAll('ul.software a').forEach(function (a) {
    a.onclick = function () { return zsPost(a.nextElementSibling, 'addremove', ''); };
});
document.querySelectorAll('ul.software span.name').forEach(function (s) {
    s.onclick = function () { var n = prompt(s.title, s.textContent); return n === null || zsPost(s, 'changename', n); };
});
document.querySelectorAll('form:not(#zsRow)').forEach(function (f) {
    f.onsubmit = function () {
        f.elements['sids'].value = Array.from(document.querySelectorAll('input.attacher:checked')).map(function (c) { return c.getAttribute('zabbixname'); }).join(',');
    };
});
