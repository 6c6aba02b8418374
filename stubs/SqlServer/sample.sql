-- The sample database for the start command and the tests.
CREATE TABLE Customers (
	CustomerID INT AUTO_INCREMENT PRIMARY KEY,
	Name NVARCHAR(50) NOT NULL,
	City NVARCHAR(50) NULL COMMENT 'Where the customer lives'
);

CREATE TABLE Orders (
	OrderID INT AUTO_INCREMENT PRIMARY KEY,
	CustomerID INT NOT NULL,
	order_date DATETIME NULL,
	Total DECIMAL(10,2) NULL,
	Shipped BIT NOT NULL DEFAULT 0,
	FOREIGN KEY (CustomerID) REFERENCES Customers(CustomerID)
);

CREATE VIEW CustomerOrders AS SELECT c.Name, o.OrderID, o.Total FROM Customers c JOIN Orders o ON o.CustomerID=c.CustomerID;

-- Returns rows; returns none; fails when given NULL (Name is NOT NULL).
CREATE PROCEDURE GetCustomerOrders(customer_id INT) SELECT OrderID, order_date, Total, Shipped FROM Orders WHERE CustomerID=customer_id;
CREATE PROCEDURE DeleteOldOrders(before_date DATETIME) DELETE FROM Orders WHERE order_date<before_date;
CREATE PROCEDURE AddCustomer(customer_name NVARCHAR(50)) INSERT INTO Customers(Name) VALUES(customer_name);

CREATE FUNCTION OrderCount(customer_id INT) RETURNS INT READS SQL DATA RETURN (SELECT COUNT(*) FROM Orders WHERE CustomerID=customer_id);
