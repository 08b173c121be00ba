// The DDS Searcher gadget: its form posts in place, and the query field offers Find's lines as the user types.
var LinqCompiler = {
	init: function (element) {
		var form = element.querySelector("form");
		var field = form.elements.LinqQuery;
		var suggestions = document.createElement("datalist");
		suggestions.id = "LinqCompilerSuggestions";
		field.setAttribute("list", suggestions.id);
		form.appendChild(suggestions);
		field.oninput = function () {
			var typed = field.value;
			LinqCompiler.load(form.action.replace(/Search$/, "Find?q=") + encodeURIComponent(typed), null, function (text) {
				if (typed !== field.value) {
					return;    // an answer to earlier typing
				}
				suggestions.innerHTML = "";
				text.split("\n").forEach(function (line) {
					suggestions.appendChild(new Option(line));
				});
			});
		};
		form.onsubmit = function () {
			LinqCompiler.load(form.action, { method: "POST", body: new URLSearchParams(new FormData(form)) }, function (html) {
				element.innerHTML = html;
				LinqCompiler.init(element);
			});
			return false;
		};
	},
	load: function (url, options, done) {
		fetch(url, options).then(function (response) { return response.text(); }).then(done);
	}
};
