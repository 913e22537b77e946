// A list field's entry forms (form.combobox) post to addresses that answer JSON or nothing: each is posted in the background
// and then its data-page, the field's page, is shown again with the entries as saved.
document.addEventListener('submit', function (e) {
    var form = e.target;
    if (!form.classList.contains('combobox')) return;
    e.preventDefault();
    fetch(form.action, { method: 'POST', body: new URLSearchParams(new FormData(form)) }).then(function () {
        location.replace(form.getAttribute('data-page'));
    });
});
