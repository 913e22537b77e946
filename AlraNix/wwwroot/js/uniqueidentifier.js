// The asset form's inventory number with a uniqueurl (the UniqueIdentificator setting on): before the form is saved that
// address is asked whether another asset holds the number (indetification, id; it answers false then), and the form is not saved then;
// a form without a number is saved unasked.
document.querySelectorAll('input[uniqueurl]:not([uniqueurl=""])').forEach(function (i) {
    i.form.addEventListener('submit', function (e) {
        if (!i.value) return;
        e.preventDefault();
        fetch(i.getAttribute('uniqueurl') + '?indetification=' + encodeURIComponent(i.value) + '&id=' + i.form.elements['id'].value)
            .then(function (r) { return r.json(); })
            .then(function (unique) {
                if (unique) i.form.submit();
                else alert('The inventory number ' + i.value + ' is in use by another asset.');
            });
    });
});
