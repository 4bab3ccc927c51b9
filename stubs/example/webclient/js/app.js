console.log("web client 3.1.0");
