// The DDS Search gadget: its form posts in place, and the answer replaces the gadget's content.
var DdsLinqSearch = {
    init: function (element) {
        var form = element.querySelector("form");
        form.onsubmit = function () {
            fetch(form.action, { method: "POST", body: new URLSearchParams(new FormData(form)) })
                .then(function (response) { return response.text(); })
                .then(function (html) {
                    element.innerHTML = html;
                    DdsLinqSearch.init(element);
                });
            return false;
        };
    }
};
