/* Routing table of an MVC application: MvcRouting.init(basePath, controller, action, values, routes) is written after this
   script by JScriptRoutingExtensions.RoutingTable; routes maps the full name of each action ("Controller.Action") to its
   route path ("~/path/{arg}"). MvcRouting.url("Action" or "Controller.Action", { arg: value }) gives the URL of an action. */
var MvcRouting = (function () {
	var routing = { basePath: "/", controller: null, action: null, values: {}, routes: {} };

	routing.init = function (basePath, controller, action, values, routes) {
		routing.basePath = basePath || "/";
		routing.controller = controller;
		routing.action = action;
		routing.values = values || {};
		routing.routes = routes || {};
		return routing;
	};

	routing.url = function (name, values) {
		var path = routing.routes[name];
		if (path === undefined && routing.controller) path = routing.routes[routing.controller + "." + name];
		if (path === undefined) throw new Error("Unknown action '" + name + "'");
		var query = [];
		values = values || {};
		for (var key in values) {
			if (!values.hasOwnProperty(key)) continue;
			var token = "{" + key + "}";
			if (path.indexOf(token) >= 0) path = path.split(token).join(encodeURIComponent(values[key]));
			else query.push(encodeURIComponent(key) + "=" + encodeURIComponent(values[key]));
		}
		if (path.charAt(0) === "~") {
			var root = routing.basePath.charAt(routing.basePath.length - 1) === "/" ? routing.basePath.substring(0, routing.basePath.length - 1) : routing.basePath;
			path = root + path.substring(1);
		}
		return query.length > 0 ? path + "?" + query.join("&") : path;
	};

	return routing;
})();
